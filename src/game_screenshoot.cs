/*
 * Renders square preview images of game entities, pickups, weapon models, props and walls through
 * dedicated cameras in a capture rig that stays hidden between shots. Awake hides every camera and
 * listed subject, and each capture method then switches on the rig and one subject, poses it,
 * calls screenshoot_take and hides the subject again. Entity methods take a model string made of a
 * prefab name and a props string joined by an underscore. While use_cache is set, each texture
 * method reads and writes PNGs through app.cache under a key built from kind, model and size. The
 * byte[] wrappers encode the result as PNG and post it to the server only after upload_all has set
 * auto_upload.
 */
using System.Collections.Generic;
using UnityEngine;


public class game_screenshoot : MonoBehaviour
{
    /// <summary>
    /// Each camera frames one kind of subject and stays inactive except while screenshoot_take
    /// renders through it.
    /// </summary>
    public Camera camera_entity_face;
    public Camera camera_entity_body_front;
    public Camera camera_entity_body_side;
    public Camera camera_pickup;
    public Camera camera_wall;
    public Camera camera_weapon;


    /// <summary>
    /// Switched off for the length of every capture and switched on again afterwards, whatever
    /// state they had before.
    /// </summary>
    public GameObject[] disable_lights;
    /// <summary>
    /// Pools searched by GameObject name to find the subject of a capture; entites, pickups, models
    /// and props start hidden by Awake.
    /// </summary>
    public game_entity[] entites;
    public game_pickup[] pickups;
    public GameObject[] models;
    public GameObject[] props;
    public GameObject[] walls;




    /// <summary>
    /// When true, the texture methods return a cached image if one loads without error and store
    /// every fresh render; game_spin_the_wheel sets it at the start of set_items and clears it at
    /// the end.
    /// </summary>
    public bool use_cache;

    /// <summary>
    /// Set only by upload_all and never cleared, so once that has run, every byte[] wrapper also
    /// uploads its image.
    /// </summary>
    bool auto_upload;

    /// <summary>
    /// Starts with all subjects hidden so that each capture shows only the one object it switches
    /// on.
    /// </summary>
    void Awake()
    {
        camera_entity_face.gameObject.SetActive(false);
        camera_entity_body_front.gameObject.SetActive(false);
        camera_entity_body_side.gameObject.SetActive(false);
        camera_pickup.gameObject.SetActive(false);
        camera_weapon.gameObject.SetActive(false);
        camera_wall.gameObject.SetActive(false);
        foreach (game_entity entity in entites) {
            entity.gameObject.SetActive(false);
        }
        foreach (game_pickup pick_up in pickups) {
            pick_up.gameObject.SetActive(false);
        }
        foreach (GameObject model in models) {
            model.gameObject.SetActive(false);
        }
        foreach (GameObject prop in props) {
            prop.gameObject.SetActive(false);
        }

    }


    /// <summary>
    /// Renders and uploads one image per prop and per wall, using each object's name as the model;
    /// cache hits are uploaded too, since upload runs on the encoded result either way.
    /// </summary>
    public void upload_all()
    {
        auto_upload = true;
        foreach (GameObject prop in props)
        {
            model_prop(prop.name);
        }
        foreach (GameObject wall in walls)
        {
            model_wall(wall.name);
        }
    }

    /// <summary>
    /// Posts the PNG as the form field image, with the file name model.png and the action
    /// admin.uploadTempImage; does nothing unless auto_upload is set.
    /// </summary>
    void upload(byte[] bytes, string model)
    {
        if (auto_upload == false) return;
        WWWForm wwwform = new WWWForm();
        Dictionary<string, string> fields = new Dictionary<string, string>();
        fields.Add("action", "admin.uploadTempImage");
        wwwform.AddBinaryData("image", bytes, model + ".png", "text/plain");
        app.call(fields, null, wwwform);
    }

    /// <summary>
    /// Takes a square picture of what the camera sees. ReadPixels copies from the active render
    /// texture, so RenderTexture.active must point at the target first. The camera's targetTexture
    /// is cleared before the render texture is destroyed, so the camera holds no reference to it.
    /// </summary>
    Texture2D screenshoot_take(Camera cam, int image_width_height)
    {
        // disable lights
        foreach (GameObject light in disable_lights)
        {
            light.SetActive(false);
        }

        // The rig and the camera are active only for this render and are hidden again below, so
        // callers need not restore them.
        gameObject.SetActive(true);
        cam.gameObject.SetActive(true);

        int w = cam.pixelHeight; // Budujemy kwadrat
        int h = cam.pixelHeight; // Budujemy kwadrat

        // The render size is twice the requested size, not the camera's height: wh 256 gives a
        // 512x512 target with a 32-bit depth buffer, and TextureScale.Bilinear is then given
        // 256x256 as the target size.
        w = h = image_width_height*2;

        RenderTexture texture = new RenderTexture(w, h, 32);
        cam.targetTexture = texture;
        RenderTexture.active = texture;

        cam.Render();
        // ReadPixels fills this CPU-side texture, and Apply uploads the copy to the GPU so it can
        // be drawn.
        Texture2D texture2d = new Texture2D(w, h, TextureFormat.ARGB32,false);
        texture2d.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        texture2d.Apply();
        TextureScale.Bilinear(texture2d, image_width_height, image_width_height);


        cam.targetTexture = null;
        RenderTexture.active = null;
        DestroyImmediate(texture);

        gameObject.SetActive(false);
        cam.gameObject.SetActive(false);

        // enable lights
        foreach (GameObject light in disable_lights)
        {
            light.SetActive(true);
        }
        return texture2d;
    }

    /// <summary>
    /// Linear search by GameObject name: the first match wins, and null means the capture methods
    /// render the rig without a subject.
    /// </summary>
    game_entity get_entity(string entity_name)
    {
        foreach (game_entity entity in entites)
        {
            if (entity.gameObject.name == entity_name)
            {
                return entity;
            }
        }
        return null;
    }

    game_pickup get_pickup(string pickup_name)
    {
        foreach (game_pickup pickup in pickups)
        {
            if (pickup.gameObject.name == pickup_name)
            {
                return pickup;
            }
        }
        return null;
    }

    /// <summary>
    /// Weapons are looked up in models, the same array Awake hides.
    /// </summary>
    GameObject get_weapon(string weapon_name)
    {
        foreach (GameObject weapon in models)
        {
            if (weapon.name == weapon_name)
            {
                return weapon;
            }
        }
        return null;
    }

    GameObject get_prop(string prop_name)
    {
        foreach (GameObject prop in props)
        {
            if (prop.name == prop_name)
            {
                return prop;
            }
        }
        return null;
    }

    GameObject get_wall(string wall_name)
    {
        foreach (GameObject wall in walls)
        {
            if (wall.name == wall_name)
            {
                return wall;
            }
        }
        return null;
    }


    /// <summary>
    /// The object overloads turn an instance into the model string the string overloads parse
    /// (prefab name, underscore, props string), so the instance itself is not drawn; the entites
    /// member whose GameObject name equals the prefab name is.
    /// </summary>
    public Texture2D entity_editor_texture(game_entity entity, int wh = 256)
    {
        string model = entity.prefab_name + "_" + entity.custom.get_props_string();

        return entity_editor_texture(model, wh);
    }
    public Texture2D entity_hero_texture(game_entity entity, int wh = 256)
    {
        string model = entity.prefab_name + "_" + entity.custom.get_props_string();
        return entity_hero_texture(model, wh);
    }
    public Texture2D entity_skin_texture(game_entity entity, int wh = 256)
    {
        string model = entity.prefab_name + "_" + entity.custom.get_props_string();
        return entity_skin_texture(model, wh);
    }
    public Texture2D entity_face_texture(game_entity entity, int wh = 128)
    {
        string model = entity.prefab_name + "_" + entity.custom.get_props_string();
        return entity_face_texture(model, wh);
    }
    /// <summary>
    /// Pickups are keyed by prefab_name, props and walls by GameObject name.
    /// </summary>
    public Texture2D model_pickup_texture(game_pickup pickup, int wh = 256)
    {
        string model = pickup.prefab_name;
        return model_pickup_texture(model, wh);
    }
    public Texture2D model_prop_texture(GameObject prop, int wh = 256)
    {
        string model = prop.name;
        return model_prop_texture(model, wh);
    }
    public Texture2D model_wall_texture(GameObject wall, int wh = 256)
    {
        string model = wall.name;
        return model_wall_texture(model, wh);
    }

    /// <summary>
    /// Applies the props and the given weapon to the matching entity and returns the prefab name
    /// joined to the entity's resulting props string. An unknown prefab name returns model
    /// unchanged, and the entity keeps these props after the call.
    /// </summary>
    public string get_entity_skin(string model, string weapon = "none")
    {
        // Only the piece before the first underscore is the prefab name and the rest is rejoined:
        // hero_red_2 gives prefab hero and props red_2, while a model with no underscore gives
        // empty props. A prefab name that contains an underscore can therefore never be found.
        string[] data = model.Split(new string[] { "_" }, System.StringSplitOptions.None);
        string entity_prefab_name = data[0];
        string entity_props = "";
        if (data.Length > 1)
        {
            string[] new_array = new string[data.Length-1];
            for (int i = 1; i < data.Length; i++)
            {
                new_array[i-1] = data[i];
            }
            entity_props = string.Join("_", new_array);
        }


        game_entity entity = get_entity(entity_prefab_name);
        if (!entity)
        {
            return model;
        }
        // The rig and entity are active only while the props are applied; nothing is rendered
        // here.
        gameObject.SetActive(true);
        entity.gameObject.SetActive(true);

        entity.SetProps(entity_props);
        entity.custom.set_prop("obj_weapon", weapon);


        gameObject.SetActive(false);
        entity.gameObject.SetActive(false);



        return entity_prefab_name + "_" + entity.custom.get_props_string();
    }



    /// <summary>
    /// Editor preview: the idle animation seen by the side body camera.
    /// </summary>
    public Texture2D entity_editor_texture(string model, int wh = 256)
    {
        // The key combines kind, model and size, so the same model at 128 and at 256 is cached
        // separately.
        string key = "entity_editor_texture_" + model + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                // A cache entry that reports an error is ignored; the image is rendered again and
                // stored under the same key below.
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }


        string[] data = model.Split(new string[] { "_" }, System.StringSplitOptions.None);
        string entity_prefab_name = data[0];
        string entity_props = "";
        if (data.Length > 1)
        {
            string[] new_array = new string[data.Length - 1];
            for (int i = 1; i < data.Length; i++)
            {
                new_array[i - 1] = data[i];
            }
            entity_props = string.Join("_", new_array);
        }



        game_entity entity = get_entity(entity_prefab_name);
        if (entity)
        {
            gameObject.SetActive(true);
            entity.gameObject.SetActive(true);

            entity.SetProps(entity_props);
            entity.PrepareForScreenShoot(true);

    
            if (entity.custom.ani)
            {
                // Update(0) evaluates the animator at once with no elapsed time, so the first
                // frame of the state is applied before the camera renders in this same call;
                // UnscaledTime keeps later automatic updates independent of Time.timeScale.
                entity.custom.ani.Play("idle");
                entity.custom.ani.updateMode = AnimatorUpdateMode.UnscaledTime;
                entity.custom.ani.Update(0);
            }
        }

        // If no entity matched, the empty rig is still rendered, and that image is cached like any
        // other.
        Texture2D texture = screenshoot_take(camera_entity_body_side, wh);
        if (entity)
        {
            // Only the entity is hidden here; screenshoot_take has already hidden the rig.
            entity.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }
    /// <summary>
    /// Hero portrait: action_pose and then the pose animation through the same side camera as the
    /// editor preview, keeping whatever weapon the props set.
    /// </summary>
    public Texture2D entity_hero_texture(string model, int wh = 256)
    {
        string key = "entity_hero_texture_" + model + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }

        string[] data = model.Split(new string[] { "_" }, System.StringSplitOptions.None);
        string entity_prefab_name = data[0];
        string entity_props = "";
        if (data.Length > 1)
        {
            string[] new_array = new string[data.Length - 1];
            for (int i = 1; i < data.Length; i++)
            {
                new_array[i - 1] = data[i];
            }
            entity_props = string.Join("_", new_array);
        }



        game_entity entity = get_entity(entity_prefab_name);
        if (entity)
        {
            gameObject.SetActive(true);
            entity.gameObject.SetActive(true);

            entity.SetProps(entity_props);
            entity.PrepareForScreenShoot(true);
            entity.action_pose();
            if (entity.custom.ani)
            {
                entity.custom.ani.Play("pose");
                entity.custom.ani.updateMode = AnimatorUpdateMode.UnscaledTime;
                entity.custom.ani.Update(0);
            }
        }


        Texture2D texture = screenshoot_take(camera_entity_body_side, wh);
        if (entity)
        {
            entity.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }
    /// <summary>
    /// Skin preview: like the hero portrait, but obj_weapon is forced to none after the props are
    /// applied, so the props string cannot bring a weapon back, and the front body camera is used.
    /// </summary>
    public Texture2D entity_skin_texture(string model, int wh = 256)
    {
        string key = "entity_skin_texture_" + model + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }


        string[] data = model.Split(new string[] { "_" }, System.StringSplitOptions.None);
        string entity_prefab_name = data[0];
        string entity_props = "";
        if (data.Length > 1)
        {
            string[] new_array = new string[data.Length - 1];
            for (int i = 1; i < data.Length; i++)
            {
                new_array[i - 1] = data[i];
            }
            entity_props = string.Join("_", new_array);
        }


        game_entity entity = get_entity(entity_prefab_name);
        if (entity)
        {
            gameObject.SetActive(true);
            entity.gameObject.SetActive(true);
            entity.SetProps(entity_props);
            entity.custom.set_prop("obj_weapon", "none");
            entity.PrepareForScreenShoot(true);
            entity.action_pose();
            if (entity.custom.ani)
            {
                entity.custom.ani.Play("pose");
                entity.custom.ani.updateMode = AnimatorUpdateMode.UnscaledTime;
                entity.custom.ani.Update(0);
            }
        }

        Texture2D texture = screenshoot_take(camera_entity_body_front, wh);
        if (entity)
        {
            entity.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }


        return texture;
    }
    /// <summary>
    /// Face crop: the same weaponless pose as the skin preview through the face camera, with a
    /// default size of 128.
    /// </summary>
    public Texture2D entity_face_texture(string model, int wh = 128)
    {
        string key = "entity_face_texture_" + model + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }


        string[] data = model.Split(new string[] { "_" }, System.StringSplitOptions.None);
        string entity_prefab_name = data[0];
        string entity_props = "";
        if (data.Length > 1)
        {
            string[] new_array = new string[data.Length - 1];
            for (int i = 1; i < data.Length; i++)
            {
                new_array[i - 1] = data[i];
            }
            entity_props = string.Join("_", new_array);
        }

        game_entity entity = get_entity(entity_prefab_name);
        if (entity)
        {
            gameObject.SetActive(true);
            entity.gameObject.SetActive(true);
            entity.SetProps(entity_props);
            entity.custom.set_prop("obj_weapon", "none");
            entity.PrepareForScreenShoot(true);
            entity.action_pose();
            if (entity.custom.ani)
            {
                entity.custom.ani.Play("pose");
                entity.custom.ani.updateMode = AnimatorUpdateMode.UnscaledTime;
                entity.custom.ani.Update(0);
            }
        }

        Texture2D texture = screenshoot_take(camera_entity_face, wh);
        if (entity)
        {
            entity.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }

    /// <summary>
    /// Pickups go through PrepareForScreenShoot and the pickup camera; weapons only need switching
    /// on.
    /// </summary>
    public Texture2D model_pickup_texture(string model_name, int wh = 256)
    {
        string key = "model_pickup_texture_" + model_name + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }

        game_pickup pickup = get_pickup(model_name);

        if (pickup)
        {
            gameObject.SetActive(true);
            pickup.gameObject.SetActive(true);
            pickup.PrepareForScreenShoot(true);
        }

        Texture2D texture = screenshoot_take(camera_pickup, wh);
        if (pickup)
        {
            pickup.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }

    public Texture2D model_weapon_texture(string model_name, int wh = 256)
    {
        string key = "model_weapon_texture_" + model_name + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }

        GameObject weapon = get_weapon(model_name);

        if (weapon)
        {
            gameObject.SetActive(true);
            weapon.SetActive(true);
        }

        Texture2D texture = screenshoot_take(camera_weapon, wh);
        if (weapon)
        {
            weapon.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }

    /// <summary>
    /// Props are shot through camera_pickup as well. Their keys start with entity_prop_texture_ and
    /// walls use entity_wall_texture_, so neither collides with the entity keys.
    /// </summary>
    public Texture2D model_prop_texture(string prop_name, int wh = 256)
    {
        string key = "entity_prop_texture_" + prop_name + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }

        GameObject prop = get_prop(prop_name);

        if (prop)
        {
            // The rig is not switched on here; screenshoot_take does that before rendering.
            prop.SetActive(true);
        }

        Texture2D texture = screenshoot_take(camera_pickup, wh);
        if (prop)
        {
            prop.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }

    public Texture2D model_wall_texture(string wall_name, int wh = 256)
    {
        string key = "entity_wall_texture_" + wall_name + "_" + wh.ToString();
        if (use_cache == true)
        {
            game_cache_file cache_file = app.cache.get(key);
            if (cache_file != null)
            {
                if (cache_file.error() == false)
                {
                    return cache_file.texture();
                }
            }
        }

        GameObject wall = get_wall(wall_name);

        if (wall)
        {
            wall.SetActive(true);
        }

        Texture2D texture = screenshoot_take(camera_wall, wh);
        if (wall)
        {
            wall.gameObject.SetActive(false);
        }

        if (use_cache == true)
        {
            app.cache.set(key, texture.EncodeToPNG());
        }

        return texture;
    }






    /// <summary>
    /// Each wrapper encodes the texture, cached or fresh, to PNG, offers it to upload under the
    /// model name and returns the bytes.
    /// </summary>
    public byte[] entity_editor(string model, int wh = 256)
    {
        byte[] raw = entity_editor_texture(model, wh).EncodeToPNG();
        upload(raw, model);
        return raw;
    }

    public byte[] entity_hero(string model, int wh = 256)
    {
        byte[] raw = entity_hero_texture(model, wh).EncodeToPNG();
        upload(raw, model);
        return raw;
    }

    public byte[] entity_skin(string model, int wh = 256)
    {
        byte[] raw = entity_skin_texture(model, wh).EncodeToPNG();
        upload(raw, model);
        return raw;
    }

    public byte[] entity_face(string model, int wh = 128)
    {
        byte[] raw = entity_face_texture(model, wh).EncodeToPNG();
        upload(raw, model);
        return raw;
    }

    public byte[] model_pickup(string model_name, int wh = 256)
    {
        byte[] raw = model_pickup_texture(model_name, wh).EncodeToPNG();
        upload(raw, model_name);
        return raw;
    }

    public byte[] model_weapon(string model_name, int wh = 256)
    {
        byte[] raw = model_weapon_texture(model_name, wh).EncodeToPNG();
        upload(raw, model_name);
        return raw;
    }

    public byte[] model_prop(string prop_name, int wh = 256)
    {
        byte[] raw = model_prop_texture(prop_name, wh).EncodeToPNG();
        upload(raw, prop_name);
        return raw;
    }

    public byte[] model_wall(string wall_name, int wh = 256)
    {
        byte[] raw = model_wall_texture(wall_name, wh).EncodeToPNG();
        upload(raw, wall_name);
        return raw;
    }



}
