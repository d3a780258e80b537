using System.Collections;
using UnityEngine;

/// <summary>
/// The lobby and level camera. In a level it looks down at a ground point from a fixed angle,
/// turned by yaw and pulled back by zoom, and stays over the board. A press on the board is passed
/// to the level as a tap; a drag moves the view instead.
/// </summary>
public class game_camera : MonoBehaviour
{
    public Camera CameraPlayer;
    public game_level level;
    public bool draggable = true;

    public float distance = 12f;            // from the ground point at zoom 1
    public float angle = 50f;               // looking down, in degrees
    public float zoom_out = 1.5f;           // distance factor of the wide view
    public float zoom_range = 4f;           // a shot longer than this needs the wide view
    public float soft_radius = 2f;          // a soft focus this near the view centre does not move
    public float drag_pixels = 10f;         // a press that moves farther becomes a drag
    public float move_duration = 0.5f;      // turns and shot views

    // the view now, and where the current move ends
    Vector3 target;
    float yaw;
    float zoom = 1f;
    Vector3 goal;
    float goal_yaw;
    float goal_zoom = 1f;
    Coroutine moving;

    // half the board size
    Vector2 bounds;

    Vector3 lobby_position;
    Quaternion lobby_rotation;

    // input
    bool pressed;
    bool dragging;
    Vector3 press_mouse;
    Vector3 drag_point;

    void Awake()
    {
        lobby_position = CameraPlayer.transform.position;
        lobby_rotation = CameraPlayer.transform.rotation;
    }

    void Update()
    {
        // no board in the lobby
        if (!level) return;

        if (Input.GetMouseButtonDown(0))
        {
            press();
        }
        if (pressed && Input.GetMouseButton(0))
        {
            drag();
        }
        if (pressed && Input.GetMouseButtonUp(0))
        {
            release();
        }
    }

    /// <summary>
    /// A press over the UI (or right after another click) is ignored, with its drag and release.
    /// </summary>
    void press()
    {
        if (!app.click()) return;
        pressed = true;
        dragging = false;
        press_mouse = Input.mousePosition;
        Vector3 point;
        if (board_point(press_mouse, out point))
        {
            level.tile_clicked_start(point);
        }
    }

    /// <summary>
    /// Past drag_pixels the press becomes a drag: the tap is cancelled and, when draggable, the
    /// ground point under the pointer stays under it.
    /// </summary>
    void drag()
    {
        if (!dragging)
        {
            if ((Input.mousePosition - press_mouse).magnitude <= drag_pixels) return;
            dragging = true;
            level.tile_clicked_cancel();
            stop();
            ray_to_ground(press_mouse, out drag_point);
        }
        if (!draggable) return;
        Vector3 point;
        if (!ray_to_ground(Input.mousePosition, out point)) return;
        target = goal = clamp(target + drag_point - point);
        apply();
    }

    void release()
    {
        pressed = false;
        if (dragging)
        {
            dragging = false;
            return;
        }
        Vector3 point;
        if (board_point(Input.mousePosition, out point))
        {
            level.tile_clicked(point);
        }
    }

    public void ResetCameraToLobby()
    {
        stop();
        pressed = dragging = false;
        CameraPlayer.transform.position = lobby_position;
        CameraPlayer.transform.rotation = lobby_rotation;
    }

    /// <summary>
    /// Over the board centre (the world origin, where game_level puts it), unturned, at zoom 1.
    /// </summary>
    public void ResetCameraToLevel()
    {
        stop();
        pressed = dragging = false;
        target = goal = Vector3.zero;
        yaw = goal_yaw = 0f;
        zoom = goal_zoom = 1f;
        apply();
    }

    /// <summary>
    /// The board size in tiles: the view centre stays over the board.
    /// </summary>
    public void SetBounds(int width, int height)
    {
        bounds = new Vector2(width * 0.5f, height * 0.5f);
        target = goal = clamp(target);
        apply();
    }

    /// <summary>
    /// The ground point at the middle of the view.
    /// </summary>
    public Vector3 getCenter()
    {
        Vector3 point;
        if (!ray_to_ground(new Vector3(CameraPlayer.pixelWidth * 0.5f, CameraPlayer.pixelHeight * 0.5f, 0f), out point))
        {
            return target;
        }
        return point;
    }

    /// <summary>
    /// Brings the view centre to pos over duration seconds. soft leaves the view as it is when pos
    /// is already near its centre (turn play); reset_zoom also goes back to zoom 1.
    /// </summary>
    public void Focus(Vector3 pos, float duration, bool soft = false, bool reset_zoom = false)
    {
        Vector3 to = clamp(pos);
        if (soft && Vector3.Distance(to, goal) < soft_radius) return;
        move(to, goal_yaw, reset_zoom ? 1f : goal_zoom, duration);
    }

    /// <summary>
    /// A shot from one point to the other needs the wide view when it is longer than zoom_range.
    /// </summary>
    public bool FocusRangeZoomRequired(Vector3 from, Vector3 to)
    {
        return Vector3.Distance(from, to) > zoom_range;
    }

    // the view between shooter and target, wide when zoom
    public void FocusRangeStart(Vector3 from, Vector3 to, bool zoom)
    {
        move(clamp((from + to) * 0.5f), goal_yaw, zoom ? zoom_out : goal_zoom, move_duration);
    }

    // after the shot: the target, back to zoom 1 when the start zoomed out
    public void FocusRangeEnd(Vector3 to, bool zoom)
    {
        move(clamp(to), goal_yaw, zoom ? 1f : goal_zoom, move_duration);
    }

    /// <summary>
    /// Turns the view around the board centre (the world origin).
    /// </summary>
    public void Rotate(int degrees)
    {
        Quaternion turn = Quaternion.Euler(0f, degrees, 0f);
        move(clamp(turn * goal), goal_yaw + degrees, goal_zoom, move_duration);
    }

    void move(Vector3 to, float to_yaw, float to_zoom, float duration)
    {
        stop();
        goal = to;
        goal_yaw = to_yaw;
        goal_zoom = to_zoom;
        moving = StartCoroutine(move_coroutine(duration));
    }

    void stop()
    {
        if (moving != null)
        {
            StopCoroutine(moving);
        }
        moving = null;
    }

    IEnumerator move_coroutine(float duration)
    {
        Vector3 from = target;
        float from_yaw = yaw;
        float from_zoom = zoom;
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            float s = Mathf.SmoothStep(0f, 1f, t / duration);
            target = Vector3.Lerp(from, goal, s);
            yaw = Mathf.Lerp(from_yaw, goal_yaw, s);
            zoom = Mathf.Lerp(from_zoom, goal_zoom, s);
            apply();
            yield return null;
        }
        target = goal;
        yaw = goal_yaw;
        zoom = goal_zoom;
        apply();
    }

    // places the camera looking at target
    void apply()
    {
        Quaternion rotation = Quaternion.Euler(angle, yaw, 0f);
        CameraPlayer.transform.rotation = rotation;
        CameraPlayer.transform.position = target - rotation * Vector3.forward * (distance * zoom);
    }

    Vector3 clamp(Vector3 pos)
    {
        return new Vector3(Mathf.Clamp(pos.x, -bounds.x, bounds.x), 0f, Mathf.Clamp(pos.z, -bounds.y, bounds.y));
    }

    /// <summary>
    /// Where the ray through a screen point meets the plane of the board's top (the top of
    /// game_level.level_collider, just below the tiles).
    /// </summary>
    bool ray_to_ground(Vector3 screen, out Vector3 point)
    {
        Ray ray = CameraPlayer.ScreenPointToRay(screen);
        float ground = level ? level.level_collider.position.y + level.level_collider.localScale.y * 0.5f : 0f;
        point = Vector3.zero;
        if (ray.direction.y >= 0f) return false;
        point = ray.origin + ray.direction * ((ground - ray.origin.y) / ray.direction.y);
        return true;
    }

    // the ground point, only where it lies on the board (as a hit on the level collider)
    bool board_point(Vector3 screen, out Vector3 point)
    {
        if (!ray_to_ground(screen, out point)) return false;
        Transform board = level.level_collider;
        return Mathf.Abs(point.x - board.position.x) <= board.localScale.x * 0.5f
            && Mathf.Abs(point.z - board.position.z) <= board.localScale.z * 0.5f;
    }
}
