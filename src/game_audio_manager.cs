/*
 * Chooses music and voice clips and applies a three-state sound setting, read by passing -1 to
 * vars.sound. Music tracks are picked with a seeded System.Random, so the same seed picks the same
 * track. Voice lines are drawn from per-group stacks that refill from their clip array only when
 * empty, so no clip in a group repeats until all of that group have played. Every voice call
 * replaces whatever source_voice was playing.
 */
using UnityEngine;
using System.Collections.Generic;

public class game_audio_manager : MonoBehaviour
{
    public AudioClip[] main_music;
    public AudioClip[] level_music;
    public AudioSource source_music;

    public AudioClip[] voice_level_round;
    public AudioClip[] voice_level_start;
    public AudioClip[] voice_level_win;
    public AudioClip[] voice_level_lose;
    public AudioClip[] voice_level_enemy_move;
    public AudioClip[] voice_level_enemy_attack;
    public AudioClip[] voice_idle;
    public AudioClip[] voice_command;
    public AudioSource source_voice;

    public GameObject button_audio_1, button_audio_2, button_audio_3;

    /// <summary>
    /// Remaining undrawn clips for each voice group. They start empty, so the first draw fills
    /// them.
    /// </summary>
    List<AudioClip> stack_voice_level_round = new List<AudioClip>();
    List<AudioClip> stack_voice_level_start = new List<AudioClip>();
    List<AudioClip> stack_voice_level_win = new List<AudioClip>();
    List<AudioClip> stack_voice_level_lose = new List<AudioClip>();
    List<AudioClip> stack_voice_level_enemy_move = new List<AudioClip>();
    List<AudioClip> stack_voice_level_enemy_attack = new List<AudioClip>();
    List<AudioClip> stack_voice_idle = new List<AudioClip>();

    /// <summary>
    /// Applies the current setting to the volumes and the button visuals; until it or
    /// button_clicked runs, they reflect nothing.
    /// </summary>
    public void StartApp()
    {
        update_audio();
    }

    public void button_clicked()
    {
        // Cycles 1 to 2 to 3 and back to 1. Any other value, such as 0, becomes 1.
        int value = vars.sound(-1);

        if (value == 1)
        {
            value = 2;
        }
        else if (value == 2)
        {
            value = 3;
        }
        else if (value == 3)
        {
            value = 1;
        }
        else
        {
            value = 1;
        }

        vars.sound(value);

        update_audio();
    }

    /// <summary>
    /// Setting 1 gives music at 0.1 with the master volume at 0.5. Setting 2 mutes the music and
    /// keeps the master at 0.5. Setting 3 mutes everything through AudioListener. Any other value
    /// leaves the volumes unchanged and all three buttons hidden.
    /// </summary>
    void update_audio()
    {
        button_audio_1.SetActive(false);
        button_audio_2.SetActive(false);
        button_audio_3.SetActive(false);

        int value = vars.sound(-1);

        if (value == 1)
        {
            source_music.volume = 0.1f;

            AudioListener.volume = 0.5f;

            button_audio_1.SetActive(true);
        }
        else if (value == 2)
        {
            source_music.volume = 0f;

            AudioListener.volume = 0.5f;

            button_audio_2.SetActive(true);
        }
        else if (value == 3)
        {
            source_music.volume = 0f;

            AudioListener.volume = 0f;

            button_audio_3.SetActive(true);
        }
    }

    /// <summary>
    /// A new generator is made per call, so a given seed, min and max always give the same result.
    /// Passing max + 1 makes max inclusive: seed, 0 and 2 give one of 0, 1 or 2.
    /// </summary>
    protected int random(int seed, int min, int max)
    {
        System.Random generator = new System.Random(seed);
        int result = generator.Next(min, max + 1);
        return result;
    }

    /// <summary>
    /// The stack is passed by ref so the refill replaces the caller's field. With an empty clips
    /// array, the refilled stack is still empty and stack[0] throws ArgumentOutOfRangeException.
    /// </summary>
    AudioClip get_random_clip_from_stack(ref List<AudioClip> stack, AudioClip[] clips)
    {
        if (stack.Count < 1)
        {
            stack = new List<AudioClip>(clips);
        }

        // A Fisher–Yates shuffle of the whole remaining stack on every draw, after which the first
        // clip is taken.
        for (int i = 0; i < stack.Count; i++)
        {
            AudioClip temp = stack[i];
            int randomIndex = UnityEngine.Random.Range(i, stack.Count);
            stack[i] = stack[randomIndex];
            stack[randomIndex] = temp;
        }

        AudioClip value = stack[0];
        stack.Remove(value);

        return value;
    }


    /// <summary>
    /// An unchanged clip is not restarted, so repeated calls with the same seed let the track keep
    /// playing. The default seed 0 always picks the same track.
    /// </summary>
    public void play_main(int seed = 0)
    {
        int max = main_music.Length - 1;
        int r = random(seed, 0, max);

        AudioClip clip = main_music[r];

        if (source_music.clip == clip)
        {
            return;
        }

        source_music.clip = clip;
        source_music.loop = true;
        source_music.Play();
    }

    /// <summary>
    /// Unlike play_main, this restarts playback even when the chosen clip is already playing.
    /// </summary>
    public void play_level(int seed)
    {
        int max = level_music.Length - 1;
        int r = random(seed, 0, max);

        AudioClip clip = level_music[r];

        source_music.clip = clip;
        source_music.loop = true;
        source_music.Play();
    }

    public void play_enemy_move()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_level_enemy_move, voice_level_enemy_move);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    public void play_enemy_attack()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_level_enemy_attack, voice_level_enemy_attack);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    /// <summary>
    /// Uses the seeded pick rather than a stack, so the same seed always repeats the same command
    /// line.
    /// </summary>
    public void play_command(int seed)
    {
        int max = voice_command.Length - 1;
        int r = random(seed, 0, max);
        AudioClip clip = voice_command[r];

        source_voice.clip = clip;
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    public void play_idle()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_idle, voice_idle);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    public void play_level_round()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_level_round, voice_level_round);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    public void play_level_start()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_level_start, voice_level_start);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    public void play_level_lose()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_level_lose, voice_level_lose);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }

    public void play_level_win()
    {
        source_voice.clip = get_random_clip_from_stack(ref stack_voice_level_win, voice_level_win);
        source_voice.loop = false;
        source_voice.volume = 1f;
        source_voice.Play();
    }
}
