using UnityEngine;

/// <summary>
/// On the "Audio Manager (Persistent)" object, kept across scenes.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public AudioClip[] clips;
    public AudioSource sfx, bgm;

    static AudioManager instance;

    void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    AudioClip clip(string name)
    {
        return System.Array.Find(clips, c => c.name == name);
    }

    public static void play(string name)
    {
        instance.sfx.PlayOneShot(instance.clip(name));
    }

    /// <summary>
    /// Plays that music looping; "" stops the music.
    /// </summary>
    public static void music(string name)
    {
        if (name == "")
        {
            instance.bgm.Stop();
            return;
        }
        instance.bgm.clip = instance.clip(name);
        instance.bgm.loop = true;
        instance.bgm.Play();
    }
}
