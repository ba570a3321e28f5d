/*
 * Plays 2D sounds through a pool of AudioSources that sit as children of one persistent
 * GameObject. The pool is created lazily on first use of Instance. Play takes a free source from
 * the pool, and PlaySound sets its clip, priority, pitch and volume. Volume is scaled by the
 * player's squared slider settings read from StateManager. Looping sources start silent, fade in
 * through DOTween, and are recorded in loopAudios so their volume can be recomputed or the sources
 * paused later. Plays flagged checkForOpt are counted per clip name in AudioData, and a hidden
 * updater component lowers each count once the clip's length has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Random = UnityEngine.Random;

public class AudioManager
{
    /// <summary>
    /// Gives the plain manager class a per-frame callback: it lives on the manager's GameObject and
    /// feeds Time.time to the delayed-release bookkeeping.
    /// </summary>
    private sealed class AudioManagerUpdater : MonoBehaviour
    {
        private void Update()
        {
            _instance?.UpdateDelayedAudioReleases(Time.time);
        }
    }


    /// <summary>
    /// Links a registered looping source to its type and its unscaled volume.
    /// </summary>
    [System.Serializable]
    public class LoopAudioPair
    {
        public AudioSource src;
        public AudioType type;
        /// <summary>
        /// The volume before the settings multiplier, so UpdateLoopVolumes can rescale it whenever
        /// the settings change.
        /// </summary>
        public float baseVolume;
    }

    /// <summary>
    /// A source counts as free only when it is not playing and its loop flag is off.
    /// </summary>
    public List<AudioSource> AudioPool;
    public List<LoopAudioPair> loopAudios; // src ve type arasındaki korelasyonu burada tutuyorum.
    /// <summary>
    /// How many sources each CreatePool call adds; it is reset to 25 on every call.
    /// </summary>
    public int poolCount;
    private static AudioManager _instance = null;

    /// <summary>
    /// Created in the constructor and marked DontDestroyOnLoad, so the pool survives scene loads.
    /// </summary>
    public GameObject gameObject { get; private set; } 
    
    /// <summary>
    /// Clip name mapped to the number of checkForOpt plays still inside their clip length.
    /// </summary>
    public Dictionary<string, int> AudioData = new Dictionary<string, int>();
    private readonly List<DelayedAudioRelease> delayedAudioReleases = new List<DelayedAudioRelease>(64);

    /// <summary>
    /// One pending decrement of AudioData for ClipName, due when Time.time reaches ReleaseTime.
    /// </summary>
    private struct DelayedAudioRelease
    {
        public string ClipName;
        public float ReleaseTime;
    }

    /// <summary>
    /// Sets _instance before CreatePool so the updater and the pool belong to the new GameObject.
    /// </summary>
    private AudioManager()
    {
        if (_instance != null)
        {
            UnityEngine.Object.DestroyImmediate(_instance.gameObject);
        }

        _instance = this;
        _instance.gameObject = new GameObject("AudioManager");
        UnityEngine.Object.DontDestroyOnLoad(_instance.gameObject);
        _instance.AudioPool = new List<AudioSource>();
        _instance.loopAudios = new List<LoopAudioPair>();
        _instance.gameObject.AddComponent<AudioManagerUpdater>();
        CreatePool();
    }

    public static AudioManager Instance
    {
        get
        {
            if (_instance == null) _instance = new AudioManager();
            return _instance;
        }
    }

    /// <summary>
    /// Squares the slider and multiplies by 4, for example 0.5 gives 0.25 * 4 = 1 and 1 gives 4. It
    /// returns 1 when no settings are loaded.
    /// </summary>
    public static float GameplayAudioMultiplier()
    {
        if (StateManager.PlayerData?.settingsData == null) return 1;
        return StateManager.PlayerData.settingsData.Volume_Gameplay 
               * StateManager.PlayerData.settingsData.Volume_Gameplay 
               * 4;
    }

    public static float MusicAudioMultiplier()
    {
        if (StateManager.PlayerData?.settingsData == null) return 1;
        return StateManager.PlayerData.settingsData.Volume_Music 
               * StateManager.PlayerData.settingsData.Volume_Music 
               * 4;
    }

    public static bool IsMuted(AudioType type)
    {
        if (StateManager.PlayerData?.settingsData == null) return false;

        // The global mute silences every type; the gameplay slider only mutes Gameplay and the
        // music slider only Music.
        return StateManager.PlayerData.settingsData.IsMuted || 
               (type == AudioType.Gameplay && IsGameplayMuted()) ||
               (type == AudioType.Music && IsMusicMuted());
    }

    public static bool IsGameplayMuted()
    {
        if (StateManager.PlayerData?.settingsData == null) return false;
        return StateManager.PlayerData.settingsData.Volume_Gameplay == 0;
    }

    public static bool IsMusicMuted()
    {
        if (StateManager.PlayerData?.settingsData == null) return false;
        return StateManager.PlayerData.settingsData.Volume_Music == 0;
    }

    public void Init()
    {
    }

    /// <summary>
    /// Returns null when no free source can be found even after the pool grows. The returned source
    /// is already playing, or it is silently skipped inside PlaySound.
    /// </summary>
    public static AudioSource Play(AudioClip clip, AudioType type, float volume = 1, bool isLoop = false,
        RandomPitch randomPitch = RandomPitch.None, int priority = 128, bool checkForOpt = false)
    {
        var src = Instance.GetSRCFromPool();
        if (src == null) return null;
        src.spatialBlend = 0;
        PlaySound(src, clip, type, volume, isLoop, randomPitch, priority, checkForOpt);
        return src;
    }

    public static AudioSource Play(SFX[] sfxs, AudioType type, bool isLoop = false,
        RandomPitch randomPitch = RandomPitch.None)
    {
        if (sfxs == null || sfxs.Length == 0) return null;
        var src = Instance.GetSRCFromPool();
        if (src == null) return null;
        src.spatialBlend = 0;
        // Random.Range with int arguments excludes the upper bound, so every element can be
        // picked.
        var sfx = sfxs[Random.Range(0, sfxs.Length)];
        PlaySound(src, sfx.clip, type, sfx.volume, isLoop, randomPitch, sfx.priority, false);
        return src; 
    }

    /// <summary>
    /// Muted loops still start at volume 0 and are registered, so UpdateLoopVolumes can raise them
    /// later. Muted one-shots return before anything on the source is changed.
    /// </summary>
    public static void PlaySound(AudioSource src, AudioClip clip, AudioType type, float volume = 1, bool isLoop = false, 
        RandomPitch randomPitch = RandomPitch.None, int priority = 128, bool checkForOpt = false)
    {
        if (!src) return;
        if (!clip) return;

        var instance = Instance;
        var isMuted = IsMuted(type);
        if (isMuted && !isLoop) return;

        // Caps overlapping plays of a clip name. Counts go 1, 2, 3, 4 on the first four plays; a
        // fifth play finds 4, which is above 3, and is dropped until a release lowers the count.
        if (!isLoop && checkForOpt)
        {
            if (!instance.AudioData.ContainsKey(clip.name))
            {
                instance.AudioData.Add(clip.name, 1);
            }
            else if (instance.AudioData[clip.name] <= 3)
            {
                instance.AudioData[clip.name] += 1;
            }
            else
                return;
        }

        // Resets the playback position, because pooled sources keep the state of their previous
        // clip.
        src.time = 0;
        src.clip = clip;
        src.priority = priority;
        src.loop = isLoop;

        // Gameplay uses the gameplay multiplier; every other type uses the music multiplier.
        float mul = type == AudioType.Gameplay ? GameplayAudioMultiplier() : MusicAudioMultiplier();
        // Every type except Gameplay uses the music multiplier. Loops are set to 0 here and then
        // faded up to vol.
        float vol = isMuted ? 0f : volume * mul;
        
        // loop seslerini beklemeden başlatmak daha uygun gibi
        src.volume = isLoop ? 0 : vol;

        switch (randomPitch)
        {
            case RandomPitch.Low:
                src.pitch = Random.Range(0.95f, 1.05f);
                break;
            case RandomPitch.Medium:
                src.pitch = Random.Range(0.9f, 1.1f);
                break;
            case RandomPitch.High:
                src.pitch = Random.Range(0.8f, 1.2f);
                break;
            case RandomPitch.NotRandomHigh:
                src.pitch = Random.Range(1.2f, 1.5f);
                break;
            default:
                src.pitch = 1;
                break;
        }

        src.Play();

        // Both paths register the loop with the raw volume. Only an audible loop gets a one-second
        // fade from 0 to vol.
        if (isLoop)
        {
            if (vol == 0f)
            {
                AddToLoop(src, type, volume);
                return;
            }

            AddToLoop(src, type, volume);
            VolumeCR(src, vol, 1);
            return;
        }

        // Release is scheduled only for counted one-shots, matching the increment above.
        if (checkForOpt)
            instance.ScheduleAudioRelease(clip);
    }

    private void ScheduleAudioRelease(AudioClip clip)
    {
        if (!clip)
            return;

        // Due one clip length after now, measured on Time.time.
        delayedAudioReleases.Add(new DelayedAudioRelease
        {
            ClipName = clip.name,
            ReleaseTime = Time.time + clip.length
        });
    }

    private void UpdateDelayedAudioReleases(float time)
    {
        // Walks backward and swap-removes: the entry moved into slot i comes from a higher index
        // that was already checked, so no entry is skipped. The order of the list is not kept.
        for (var i = delayedAudioReleases.Count - 1; i >= 0; i--)
        {
            if (time < delayedAudioReleases[i].ReleaseTime)
                continue;

            if (AudioData.TryGetValue(delayedAudioReleases[i].ClipName, out var count))
            {
                // Removing the key at 1 keeps AudioData from holding zero counts.
                if (count <= 1)
                {
                    AudioData.Remove(delayedAudioReleases[i].ClipName);
                }
                else
                {
                    AudioData[delayedAudioReleases[i].ClipName] = count - 1;
                }
            }

            var lastIndex = delayedAudioReleases.Count - 1;
            delayedAudioReleases[i] = delayedAudioReleases[lastIndex];
            delayedAudioReleases.RemoveAt(lastIndex);
        }
    }

    /// <summary>
    /// Does nothing when the current music loop already plays this clip. Otherwise the old loop
    /// fades out over one second while the new one fades in over one second, giving a crossfade.
    /// </summary>
    public static void SwitchMusic(SFX newMusic)
    {
        if (!newMusic.clip) return;

        var inst = Instance;
        var loopMusic = inst.FindLoopAudio(AudioType.Music);

        if (loopMusic?.src != null && loopMusic.src.clip == newMusic.clip)
        {
            return;
        }

        if (loopMusic?.src != null)
        {
            inst.StopLoopSRC(loopMusic.src, 1);
        }

        Play(newMusic.clip, AudioType.Music, newMusic.volume, true);
    }

    /// <summary>
    /// Searches from the end, so during a crossfade, when two Music pairs exist, the newest one is
    /// returned.
    /// </summary>
    private LoopAudioPair FindLoopAudio(AudioType type)
    {
        if (loopAudios == null) return null;
        for (var i = loopAudios.Count - 1; i >= 0; i--)
        {
            var pair = loopAudios[i];
            if (pair != null && pair.type == type)
                return pair;
        }

        return null;
    }

    /// <summary>
    /// After the fade, RemoveFromLoop clears the loop flag, which returns the source to the pool,
    /// and the source is then stopped.
    /// </summary>
    public void StopLoopSRC(AudioSource refSRC, float stopTime = .25f)
    {
        if (!refSRC) return;
        var src = refSRC;
        VolumeCR(src, 0, stopTime, () =>
        {
            RemoveFromLoop(src);
            src.Stop();
        });
    }

    /// <summary>
    /// Performs the same fade, unregister and stop steps as StopLoopSRC.
    /// </summary>
    public void StopLoopSRCwithoutParenting(AudioSource refSRC, float stopTime = .25f)
    {
        if (!refSRC) return;
        var src = refSRC;
        VolumeCR(src, 0, stopTime, () =>
        {
            RemoveFromLoop(src);
            src.Stop();
        });
    }

    /// <summary>
    /// Stops non-music loops at once without a fade. They stay registered with loop set, so the
    /// pool will not hand them out and ContinueAllLoops can restart them.
    /// </summary>
    public void StopAllLoops()
    {
        for (var i = 0; i < loopAudios.Count; i++)
        {
            if (loopAudios[i].type != AudioType.Music && loopAudios[i].src != null)
                loopAudios[i].src.Stop();
        }
    }

    public void ContinueAllLoops()
    {
        for (var i = 0; i < loopAudios.Count; i++)
        {
            if (loopAudios[i].type != AudioType.Music && loopAudios[i].src != null)
                loopAudios[i].src.Play();
        }
    }
    
    /// <summary>
    /// Each call appends a new pair, so registering the same source twice leaves two entries, and
    /// RemoveFromLoop removes only the first match.
    /// </summary>
    public static void AddToLoop(AudioSource src, AudioType type, float baseVolume)
    {
        if (!src) return;
        
        var pair = new LoopAudioPair
        {
            src = src,
            type = type,
            baseVolume = baseVolume
        };

        src.loop = true;
        Instance.loopAudios.Add(pair);
    }

    public static void RemoveFromLoop(AudioSource src)
    {
        if (!src) return;
        
        src.loop = false;
        var instance = Instance;
        var pair = instance.loopAudios.Find(x => x.src == src);
        if (pair != null)
            instance.loopAudios.Remove(pair);
    }

    public static float GetVolumeGameplay(float volume)
    {
        return volume * GameplayAudioMultiplier();
    }

    public static float GetVolumeMusic(float volume)
    {
        return volume * MusicAudioMultiplier();
    }

    /// <summary>
    /// Each call appends 25 children. Names continue from the existing child count, so a second
    /// call starts at "Audio Source 26".
    /// </summary>
    public void CreatePool()
    {
        poolCount = 25;
        var childStart = gameObject.transform.childCount;
        for (var i = 0; i < poolCount; i++)
        {
            var newGO = new GameObject(string.Format("Audio Source {0}", childStart + i + 1));
            newGO.transform.SetParent(gameObject.transform);
            newGO.transform.localPosition = Vector3.zero;
            newGO.transform.localScale = Vector3.one;
            AudioPool.Add(AddSRC(newGO));
        }
    }

    /// <summary>
    /// When every source is busy the pool grows by poolCount and only the new tail is scanned. For
    /// example, with 25 busy sources the pool grows to 50 and indices 25 to 49 are checked.
    /// </summary>
    public AudioSource GetSRCFromPool()
    {
        if (AudioPool == null || AudioPool.Count == 0)
        {
            CreatePool();
        }

        for (var i = 0; i < AudioPool.Count; i++)
        {
            if (AudioPool[i] == null) continue;
            if (AudioPool[i].isPlaying || AudioPool[i].loop) continue;
            return AudioPool[i];
        }

        // Create more AudioSources if no free sources found
        CreatePool();
        for (var i = Mathf.Max(0, AudioPool.Count - Mathf.Max(0, poolCount)); i < AudioPool.Count; i++)
        {
            if (AudioPool[i] == null)
                continue;
            if (AudioPool[i].isPlaying || AudioPool[i].loop)
                continue;
            return AudioPool[i];
        }

        return null;
    }

    /// <summary>
    /// playOnAwake is turned off so new sources stay silent until PlaySound starts them.
    /// </summary>
    public AudioSource AddSRC(GameObject obj)
    {
        var newSRC = obj.AddComponent<AudioSource>();
        newSRC.playOnAwake = false;
        return newSRC;
    }

    /// <summary>
    /// Coroutine that waits waitTime seconds and then runs action. The caller must start it on a
    /// MonoBehaviour.
    /// </summary>
    public static IEnumerator Delay(float waitTime, Action action = null)
    {
        yield return new WaitForSeconds(waitTime);
        action?.Invoke();
    }
    

    /// <summary>
    /// Sources that are stopped or missing are left untouched.
    /// </summary>
    public static void VolumeHandler(AudioSource src, float targetVolume, float time, Action action = null)
    {
        if (!src || !src.isPlaying)
            return;
        
        VolumeCR(src, targetVolume, time, action);
    }

    /// <summary>
    /// Tweens from the volume at call time to targetVolume. On completion it sets the exact target,
    /// runs the callback, and prunes tweens that are no longer playing from volumeTweens.
    /// </summary>
    private static void VolumeCR(AudioSource src, float targetVolume, float time, Action action = null)
    {
        if (!src) return;
        var startVolume = src.volume;

        volumeTweens.Add(DOTween.To(() => startVolume, x => src.volume = x, targetVolume, time).OnUpdate(() => { })
            .OnComplete(() =>
            {
                src.volume = targetVolume;
                action?.Invoke();
                volumeTweens.RemoveAll(x => !x.IsPlaying());
            }));
    }


    public static List<Tweener> volumeTweens = new();

    /// <summary>
    /// Applies only the global mute here; a zero slider already gives a zero multiplier. For
    /// example, baseVolume 0.5 with Volume_Music 0.5 gives 0.5 * 1 = 0.5.
    /// </summary>
    public static void UpdateLoopVolumes()
    {
        var isMuted = StateManager.PlayerData.settingsData.IsMuted;

        for (var i = 0; i < _instance.loopAudios.Count; i++)
        {
            if (_instance.loopAudios[i].src == null) continue;
            if (isMuted)
            {
                _instance.loopAudios[i].src.volume = 0;
                continue;
            }
            
            _instance.loopAudios[i].src.volume = _instance.loopAudios[i].type == AudioType.Gameplay 
                ? _instance.loopAudios[i].baseVolume * GameplayAudioMultiplier() 
                : _instance.loopAudios[i].baseVolume * MusicAudioMultiplier();
        }
    }
}
