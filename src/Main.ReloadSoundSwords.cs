/*
 * Handles three kinds of per-hand work. It reloads guns when a barrel point enters a reload zone.
 * It decodes embedded 16-bit PCM WAV sounds into gain-scaled, soft-limited clips played through
 * reusable 2D AudioSources. It manages sword state: finding numbered blade chunks, drawing blades
 * when a handle enters a blade box, and resizing stab/slash box colliders to the reach of the
 * equipped blades. State lives in fields shared across the partial Main class, such as the zone
 * lists, the _swords and _guns dictionaries, the Sfx records and the parallel resized-box lists.
 * Most checks are rate-limited by per-Wire or class-wide timestamps rather than run every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using BoneLib;

namespace AOTPack
{
    public partial class Main : MelonMod
    {
        /// <summary>
        /// Registers a zone at most once per transform. The side is the last character of normName:
        /// a name ending in 'l' or 'r' keeps it, and anything else stores '\0', meaning the zone
        /// serves either side. Box is the first BoxCollider found in children, including inactive
        /// ones, and may be null; callers then fall back to a distance test.
        /// </summary>
        private static void AddReloadZone(List<ReloadZone> list, Transform t, string normName)
        {
            foreach (ReloadZone z in list) if (z.T == t) return;
            char side = normName[normName.Length - 1];
            list.Add(new ReloadZone{ T = t, Box = t.GetComponentInChildren<BoxCollider>(true),
                Side = (side == 'l' || side == 'r') ? side : '\0' });
        }

        /// <summary>
        /// S4 guns take their own path before the other guards. Other guns reload only while they
        /// lack a barrel, and the first zone containing the barrel point sets it.
        /// </summary>
        private void TryReload(Wire w)
        {
            GunState st = w.Gun;
            if (st != null && st.IsS4) { TryReloadS4(w, st); return; }
            if (st == null || st.HasBarrel || st.Root == null || st.BarrelZone == null || _reloadZones.Count == 0) return;
            if (Time.unscaledTime < w.ReloadNextCheck) return;
            // The timestamp only advances once the guards pass, so the zone scan runs at most
            // about 20 times per second per hand.
            w.ReloadNextCheck = Time.unscaledTime + 0.05f;
            Vector3 p = st.BarrelZone.position;
            foreach (ReloadZone z in _reloadZones)
            {
                if (z.T == null) continue;
                // With no box, the zone counts as a sphere of radius 0.2 around its transform,
                // compared squared to avoid a square root.
                bool inside = z.Box != null ? PointInBox(z.Box, p) : (z.T.position - p).sqrMagnitude < 0.2f * 0.2f;
                if (!inside) continue;
                SetBarrel(st, true);
                return;
            }
        }

        private void TryReloadS4(Wire w, GunState st)
        {
            // The configured magazine size is rounded and clamped at zero, so 7.6 becomes 8 and -3
            // becomes 0.
            int maxMag = Mathf.Max(0, Mathf.RoundToInt(P.S4MagSize.Value));
            if (st.Ammo >= maxMag || st.Root == null || st.BarrelZone == null || _s4Zones.Count == 0) return;
            if (Time.unscaledTime < w.ReloadNextCheck) return;
            w.ReloadNextCheck = Time.unscaledTime + 0.05f;
            Vector3 p = st.BarrelZone.position;
            foreach (ReloadZone z in _s4Zones)
            {
                if (z.T == null) continue;
                // A sided zone rejects a gun of the other side; if either side is '\0', the zone
                // matches.
                if (st.Side != 0 && z.Side != 0 && z.Side != st.Side) continue;
                bool inside = z.Box != null ? PointInBox(z.Box, p) : (z.T.position - p).sqrMagnitude < 0.2f * 0.2f;
                if (!inside) continue;
                // The reload refills the gun to the full magazine rather than adding rounds.
                st.Ammo = maxMag;
                Dbg("AP S4 reloaded: " + st.Ammo + " rounds");
                return;
            }
        }

        private static byte[] ReadResource(string name)
        {
            // Returns null when the assembly has no resource with exactly this name.
            using (Stream s = typeof(Main).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
            }
        }

        private void LoadWav(Sfx sfx, string resource)
        {
            try
            {
                byte[] bytes = ReadResource(resource);
                // A missing resource only logs and leaves any earlier Raw data as it was.
                if (bytes == null) { LoggerInstance.Error("Missing embedded sound " + resource); return; }
                // Channels and Rate are fields passed as out, so they are written in place. On a
                // throw, Raw is nulled and GetClip then yields no clip.
                sfx.Raw = DecodeWav(bytes, out sfx.Channels, out sfx.Rate);
            }
            catch (Exception ex) { sfx.Raw = null; LoggerInstance.Error("Failed to load sound " + resource + ": " + ex.Message); }
        }

        // Decodes a 16-bit PCM mono/stereo RIFF WAVE stream into -1..1 floats.
        private static float[] DecodeWav(byte[] b, out int channels, out int rate)
        {
            channels = 0; rate = 0;
            // The 12-byte RIFF header is the four-byte "RIFF" tag, a size, and the "WAVE" tag; the
            // size field is not checked.
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("Not a RIFF/WAVE file");
            int format = 0, bits = 0, dataOffset = -1; uint dataLen = 0;
            int p = 12;
            // Each chunk is an 8-byte header, a four-character id followed by a 32-bit length, and
            // then its body.
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                uint len = BitConverter.ToUInt32(b, p + 4);
                long body = p + 8;
                long bodyEnd = body + len;
                // A chunk whose declared length runs past the buffer rejects the whole file
                // instead of reading a truncated body.
                if (bodyEnd > b.Length) throw new InvalidDataException("A WAV chunk extends past the end of the file");
                if (id == "fmt ")
                {
                    if (len < 16) throw new InvalidDataException("The WAV format chunk is too short");
                    // The format chunk holds the format tag at offset 0, the channel count at 2,
                    // the sample rate at 4 and the bits per sample at 14.
                    format = BitConverter.ToUInt16(b, (int)body);
                    channels = BitConverter.ToUInt16(b, (int)body + 2);
                    uint sampleRate = BitConverter.ToUInt32(b, (int)body + 4);
                    // A rate above int.MaxValue becomes 0, so the range check below rejects it.
                    rate = sampleRate > int.MaxValue ? 0 : (int)sampleRate;
                    bits = BitConverter.ToUInt16(b, (int)body + 14);
                }
                else if (id == "data" && dataOffset < 0) { dataOffset = (int)body; dataLen = len; }
                // Chunk bodies are padded to an even length, so a 5-byte body is followed by the
                // next chunk 6 bytes later. A missing final pad byte just ends the scan.
                long next = bodyEnd + (len & 1);
                if (next > b.Length) break;
                p = (int)next;
            }
            // The data must hold a whole number of frames: 1000 bytes give 500 samples, which
            // passes for stereo. A trailing odd byte is ignored by the halving.
            if (format != 1 || (channels != 1 && channels != 2) || rate < 8000 || rate > 192000 || bits != 16 ||
                dataOffset < 0 || dataLen < 2 || (dataLen / 2) % channels != 0)
                throw new InvalidDataException("Expected mono or stereo 16-bit PCM WAV data");
            int n = (int)(dataLen / 2);
            float[] f = new float[n];
            for (int i = 0; i < n; i++)
                f[i] = BitConverter.ToInt16(b, dataOffset + i * 2) / 32768.0f;
            return f;
        }

        // Soft limiter at +-0.8 so the most intense sounds cannot clip out of range
        private static float SoftLimit(float x)
        {
            float a = Mathf.Abs(x);
            if (a <= 0.8f) return x;
            // Above 0.8, the overshoot is squashed by tanh into the last 0.2. For example, 1.0
            // gives 0.8 + 0.2*tanh(1), about 0.952, so the output approaches 1 but never reaches
            // it, and the curve is continuous at 0.8.
            float v = 0.8f + 0.2f * (float)Math.Tanh((a - 0.8f) / 0.2f);
            return x < 0 ? -v : v;
        }

        // Scales raw samples by gain and builds an AudioClip.
        private static AudioClip BuildClip(float[] raw, int channels, int rate, float gain, string name)
        {
            // Rejects input with no data, a ragged channel layout, or a rate below 8000 by
            // returning null rather than throwing.
            if (raw == null || channels < 1 || raw.Length % channels != 0 || rate < 8000)
                return null;
            float[] d = new float[raw.Length];
            for (int i = 0; i < raw.Length; i++) d[i] = SoftLimit(raw[i] * gain);
            // The length argument counts frames per channel, so 2000 stereo floats make a
            // 1000-frame clip; false creates a non-streamed clip.
            AudioClip clip = AudioClip.Create(name, d.Length / channels, channels, rate, false);
            if (clip == null) return null;
            clip.SetData(new Il2CppStructArray<float>(d), 0);
            return clip;
        }

        private static AudioSource MakeSource(string name)
        {
            GameObject go = new GameObject(name);
            // The source survives scene loads, so each Sfx keeps reusing one object. Its settings
            // make it non-positional with no doppler, skip reverb zones, and keep it audible while
            // the listener is paused.
            GameObject.DontDestroyOnLoad(go);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f;         // 2D
            src.priority = 128;
            src.dopplerLevel = 0f;
            src.bypassReverbZones = true;
            src.ignoreListenerPause = true;
            return src;
        }

        // Finds the game's SFX output group (prefers a "2D SFX" group) once; retried sparsely
        // while missing, so sounds don't slow down scene loads.
        private void FindMixerGroup()
        {
            // Does nothing when the option is off or a group is already cached. Because a null
            // result is cached too, a failed search retries only after 10 seconds of game time.
            if (!P.UseGameMixer.Value || _mixerGroup != null) return;
            if (Time.time < _nextMixerSearch) return;
            _nextMixerSearch = Time.time + 10f;
            AudioMixerGroup best = null;
            int bestScore = 0;
            foreach (AudioSource src in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (src == null) continue;
                AudioMixerGroup g = src.outputAudioMixerGroup;
                if (g == null) continue;
                string low = g.name.ToLowerInvariant();
                // Group names are scored case-insensitively: "2D SFX" scores 3, "SFX" 2 and
                // "Effects" 1. A score of 0 is never chosen, and ties keep the first group found.
                int score = (low.Contains("sfx") && low.Contains("2d")) ? 3
                          : (low.Contains("sfx") ? 2
                          : (low.Contains("effect") ? 1 : 0));
                if (score > bestScore) { bestScore = score; best = g; }
            }
            _mixerGroup = best;
        }

        private void RouteToMixer(AudioSource src)
        {
            FindMixerGroup();
            // With the option off, the group is cleared so the source plays to the default output.
            src.outputAudioMixerGroup = P.UseGameMixer.Value ? _mixerGroup : null;
        }

        // Returns the sound clip, (re)built in-place when Sound Loudness changes.
        private AudioClip GetClip(Sfx sfx)
        {
            if (sfx.Raw == null) return null;
            // The clip is rebuilt whenever loudness times the per-sound scale drifts by more than
            // 0.001 from the gain it was built with; the old clip is destroyed first.
            float desired = P.SfxLoudness.Value * sfx.GainScale;
            if (sfx.Clip == null || Mathf.Abs(sfx.BuiltGain - desired) > 0.001f)
            {
                if (sfx.Clip != null) UnityEngine.Object.Destroy(sfx.Clip);
                sfx.Clip = BuildClip(sfx.Raw, sfx.Channels, sfx.Rate, desired, sfx.ClipName);
                sfx.BuiltGain = desired;
            }
            return sfx.Clip;
        }

        private static void SetSynth(Sfx sfx, float[] data)
        {
            // Synthesized data is always treated as mono at the synthesizer's rate.
            sfx.Raw = data; sfx.Channels = 1; sfx.Rate = Synth.Rate;
        }

        // Shared prologue: guard on no-clip first (before any source is created), then
        // create/assign the source and bind the current clip.
        private AudioSource PrepareSource(Sfx sfx)
        {
            // Asking for the clip first means no source object is ever created for a sound that
            // failed to load.
            if (GetClip(sfx) == null) return null;
            if (sfx.Source == null) sfx.Source = MakeSource(sfx.SourceName);
            RouteToMixer(sfx.Source);
            if (sfx.Clip == null) return null;
            // Binding the clip here keeps the source on the latest rebuilt clip after a loudness
            // change.
            sfx.Source.clip = sfx.Clip;
            return sfx.Source;
        }

        private void PlayShoot()
        {
            try
            {
                AudioSource s = PrepareSource(_shoot);
                if (s == null) return;
                s.loop = false;
                s.volume = 1f;
                // Stop before Play restarts the shot from its start, so a rapid shot cuts off the
                // previous one.
                s.Stop();
                s.Play();
            }
            catch (Exception ex) { LoggerInstance.Error("Sound error: " + ex); }
        }

        private void UpdateGasSound(bool held)
        {
            try
            {
                if (held)
                {
                    // If the looping source was lost or stopped from elsewhere, the active flag is
                    // dropped so the loop restarts below.
                    if (_gasActive && (_gas.Source == null || !_gas.Source.isPlaying)) _gasActive = false;
                    if (!_gasActive)
                    {
                        AudioSource s = PrepareSource(_gas);
                        if (s == null) return;
                        s.loop = true;
                        _gasVol = 1f;
                        s.volume = 1f;
                        s.Stop();
                        s.Play();
                        _gasActive = true;
                    }
                    else
                    {
                        // Re-holding during a fade-out ramps volume back up over about 0.05 s; at
                        // 60 fps each frame adds about 0.33.
                        _gasVol = Mathf.Min(1f, _gasVol + Time.deltaTime / 0.05f);
                        _gas.Source.volume = _gasVol;
                    }
                }
                else if (_gasActive)
                {
                    if (_gas.Source == null) { _gasActive = false; return; }
                    // Release fades out over about 0.12 s, roughly 8 frames from full volume at 60
                    // fps, then stops the source.
                    _gasVol -= Time.deltaTime / 0.12f;
                    if (_gasVol > 0f) _gas.Source.volume = _gasVol;
                    else
                    {
                        _gas.Source.Stop();
                        _gasActive = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag makes the next held frame rebuild and restart the loop; error
                // logs are throttled through a shared timestamp.
                _gasActive = false;
                LogThrottled(ref _nextGasErrorLog, "Gas sound error: ", ex);
            }
        }

        private void PlayOneShotSfx(Sfx sfx)
        {
            try
            {
                AudioSource s = PrepareSource(sfx);
                if (s == null) return;
                s.loop = false;
                s.volume = 1f;
                // PlayOneShot layers over any earlier instance instead of restarting it.
                s.PlayOneShot(sfx.Clip, 1f);
            }
            catch (Exception ex) { LoggerInstance.Error("Sound error (" + sfx.ClipName + "): " + ex); }
        }

        private void EnlargeBladeBox(BoxCollider box)
        {
            if (box == null) return;

            // Original sizes sit in a parallel list at the same index and are recorded only on
            // first sight. Repeated calls therefore scale from the original and do not compound: a
            // 0.1,0.2,0.3 box with a multiplier of 2 always becomes 0.2,0.4,0.6.
            int index = _resizedBladeBoxes.IndexOf(box);
            if (index < 0)
            {
                index = _resizedBladeBoxes.Count;
                _resizedBladeBoxes.Add(box);
                _originalBladeBoxSizes.Add(box.size);
            }

            box.size = _originalBladeBoxSizes[index] * BladeBoxSizeMultiplier;
        }

        private void RestoreBladeBoxSizes()
        {
            // Destroyed boxes are skipped; clearing both lists lets the next enlarge record fresh
            // originals.
            for (int i = 0; i < _resizedBladeBoxes.Count; i++)
            {
                if (_resizedBladeBoxes[i] != null)
                    _resizedBladeBoxes[i].size = _originalBladeBoxSizes[i];
            }
            _resizedBladeBoxes.Clear();
            _originalBladeBoxSizes.Clear();
        }

        private static bool PointInBox(BoxCollider box, Vector3 world)
        {
            Transform t = box.transform;
            // Working in the box's local space accounts for its rotation and scale. With size
            // 1,2,1 and zero center, local 0.4,0.9,0 is inside and 0.6,0,0 is outside.
            Vector3 local = t.InverseTransformPoint(world) - box.center;
            Vector3 half = box.size * 0.5f;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }

        private bool InAnyBladeBox(Vector3 p)
        {
            for (int i = 0; i < _bladeBoxes.Count; i++)
            {
                Transform t = _bladeBoxes[i];
                if (t == null) continue;
                // Colliders are matched to transforms by index; a shorter collider list or a null
                // entry falls back to a 0.2-radius check.
                BoxCollider box = i < _bladeBoxColliders.Count ? _bladeBoxColliders[i] : null;
                if (box != null) { if (PointInBox(box, p)) return true; continue; }
                if ((t.position - p).sqrMagnitude < 0.2f * 0.2f) return true;
            }
            return false;
        }

        private void UpdateBladeBoxes()
        {
            if (_bladeBoxes.Count == 0) return;
            UpdateBladeBoxForHand(_left);
            UpdateBladeBoxForHand(_right);
        }

        private void UpdateBladeBoxForHand(Wire w)
        {
            SwordState st = w.Sword;
            if (!w.Holding || st == null || st.Root == null) return;
            if (Time.unscaledTime < w.BladeBoxNextCheck) return;
            // Networked lobbies use their own check interval instead of the local one.
            w.BladeBoxNextCheck = Time.unscaledTime + (_fusionNetworked ? LobbyBladeBoxInterval : BladeBoxInterval);

            // NeedExit acts as a latch. Leaving every box resets it, and while it is set nothing
            // more happens, so the handle must leave and re-enter to draw again.
            if (!InAnyBladeBox(HandlePoint(st))) { st.NeedExit = false; return; }
            if (st.NeedExit) return;
            st.NeedExit = true;
            // The draw sound plays only when blades were missing and DrawBlades reports success.
            if (!st.HasBlades && DrawBlades(st)) PlayOneShotSfx(_draw);
        }

        private static Vector3 HandlePoint(SwordState st)
        {
            return st.Handle != null ? st.Handle.position : st.Root.position;
        }

        private void OnActionButton(Wire w)
        {
            // One press does one thing, in priority order: release threads if any were released,
            // otherwise fire spears, otherwise detach blades.
            SwordState st = w.Sword; if (st == null) return;
            if (ReleaseThreads(st) > 0) return;
            if (st.SpearCount > 0) { FireSpears(w); return; }
            if (st.HasBlades) DetachAll(st);
        }

        private SwordState GetSword(GameObject held)
        {
            Poolee pl = held.GetComponentInParent<Poolee>();
            // A pooled object is keyed by its Poolee's transform; anything else is keyed by its
            // scene root.
            Transform root = pl != null ? pl.transform : held.transform.root;
            return GetSwordForRoot(root);
        }

        private SwordState GetSwordForRoot(Transform root)
        {
            int id = root.GetInstanceID();
            SwordState st;
            // A cached state is reused only while its Root still exists; otherwise a fresh state
            // replaces it under the same id.
            if (_swords.TryGetValue(id, out st) && st.Root != null) return st;
            st = CreateSwordState(root);
            _swords[id] = st;
            return st;
        }

        private SwordState CreateSwordState(Transform root)
        {
            SwordState st = new SwordState();
            st.Root = root;
            st.SS = root.GetComponentInChildren<StabSlash>(true);
            if (st.SS != null) st.Rb = st.SS.rb;
            // The rigidbody comes from StabSlash when present, otherwise from the first Rigidbody
            // in children, including inactive ones.
            if (st.Rb == null) st.Rb = root.GetComponentInChildren<Rigidbody>(true);

            CollectChunks(root, st);
            // Real chunks sort by Index and stubs go last, so Stub, 3, 1 becomes 1, 3, Stub.
            st.Chunks.Sort(delegate(Chunk a, Chunk b) { return a.IsStub != b.IsStub ? (a.IsStub ? 1 : -1) : a.Index.CompareTo(b.Index); });
            // The Blades order set here is the index used by every BladeCol's Min and Max arrays,
            // so BuildBladeCols must run after it.
            foreach (Chunk c in st.Chunks) if (!c.IsStub) st.Blades.Add(c);
            st.Handle = FindDeep(root, "ODM_Handle");

            BuildBladeCols(st);

            st.SpearZone = FindNorm(root, n => n.Contains("thunderspearzone"));
            if (st.SpearZone != null)
            {
                st.SpearZoneBox = st.SpearZone.GetComponentInChildren<BoxCollider>(true);
                // The three spear slots are found by name under the spear zone, and any of them
                // may be null.
                st.Spears[0] = FindNorm(st.SpearZone, n => n.Contains("primary"));
                st.Spears[1] = FindNorm(st.SpearZone, n => n.Contains("secondary"));
                st.Spears[2] = FindNorm(st.SpearZone, n => n.Contains("third"));
                foreach (Transform sp in st.Spears) if (sp != null) sp.gameObject.SetActive(false);
            }

            // A new sword starts with every chunk hidden and every damage collider off until
            // blades are drawn.
            foreach (Chunk c in st.Chunks) if (c.T != null) c.T.gameObject.SetActive(false);
            foreach (BladeCol bc in st.BladeCols) if (bc.Box != null) bc.Box.enabled = false;
            return st;
        }

        private static void CollectChunks(Transform parent, SwordState st)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                string n = c.name;
                if (n == "ODM_Blade_Stub") st.Chunks.Add(new Chunk { Index = 0, IsStub = true, T = c });
                else if (n.StartsWith("ODM_Blade_", StringComparison.Ordinal))
                {
                    // Names of the form "ODM_Blade_" plus an integer become chunks; other suffixes
                    // are ignored. Recursion continues below matches, so the whole subtree is
                    // searched.
                    int idx; if (int.TryParse(n.Substring("ODM_Blade_".Length), out idx)) st.Chunks.Add(new Chunk { Index = idx, T = c });
                }
                CollectChunks(c, st);
            }
        }

        // Runs sparingly so Unity's "fake null" check doesn't slow down normal sword code.
        // Clear runtime sword references when the pickup/sword objects no longer exist.
        private void UpdateSwordBookkeeping()
        {
            // Runs at most every 10 seconds, and only when something is tracked.
            if ((_swords.Count == 0 && _guns.Count == 0) || Time.time < _nextSwordPrune) return;
            _nextSwordPrune = Time.time + 10f;

            _deadSwordIds.Clear();
            foreach (KeyValuePair<int, GunState> pair in _guns)
            {
                GunState st = pair.Value;
                // An object that is merely inactive also counts as dead, so a deactivated pooled
                // item gets fresh state on its next use.
                if (st.Root == null || !st.Root.gameObject.activeInHierarchy) _deadSwordIds.Add(pair.Key);
            }
            // Removal happens after the loop because a dictionary cannot change during
            // enumeration; the same scratch list serves guns and then swords.
            foreach (int id in _deadSwordIds) _guns.Remove(id);

            _deadSwordIds.Clear();
            foreach (KeyValuePair<int, SwordState> pair in _swords)
            {
                SwordState st = pair.Value;
                if (st.Root == null || !st.Root.gameObject.activeInHierarchy)
                    _deadSwordIds.Add(pair.Key);
            }
            foreach (int id in _deadSwordIds) _swords.Remove(id);
        }

        // Collects the stab points and slash blades that deliver damage and records each
        // one's box collider so it can be shrunk to track the attached blades.
        private void BuildBladeCols(SwordState st)
        {
            if (st.SS == null) return;
            Il2CppReferenceArray<StabSlash.StabPoint> stabs = st.SS.stabPoints;
            // Each stab point and then each slash blade with a collider gets a BladeCol.
            if (stabs != null) foreach (StabSlash.StabPoint p in stabs) if (p != null) AddBladeCol(st, p.pointCollider, p.pointTran);
            Il2CppReferenceArray<StabSlash.SlashBlade> slashes = st.SS.slashBlades;
            if (slashes != null) foreach (StabSlash.SlashBlade b in slashes) if (b != null) AddBladeCol(st, b.bladeCollider, b.bladeTran);
        }

        private void AddBladeCol(SwordState st, Collider col, Transform tran)
        {
            if (col == null) return;
            // TryCast yields null for a non-box collider, which is then skipped with a warning.
            BoxCollider bc = col.TryCast<BoxCollider>();
            if (bc == null) { LoggerInstance.Warning("Stab/slash collider \"" + col.name + "\" is not a Box Collider, it can't be shrunk."); return; }
            BladeCol b = new BladeCol { Box = bc, Tran = tran, OrigCenter = bc.center, OrigSize = bc.size };
            // The longest world-space axis of the box becomes the blade axis; ties keep the
            // earlier axis. For example, size 0.02,0.8,0.05 at unit scale picks y.
            Vector3 scaled = Vector3.Scale(bc.size, bc.transform.lossyScale);
            b.Axis = 0;
            if (Mathf.Abs(scaled.y) > Mathf.Abs(scaled[b.Axis])) b.Axis = 1;
            if (Mathf.Abs(scaled.z) > Mathf.Abs(scaled[b.Axis])) b.Axis = 2;
            if (tran != null)
            {
                b.OrigTranLocal = bc.transform.InverseTransformPoint(tran.position);
                // TipSign is +1 when the stab/slash transform lies at or past the center along
                // that axis, marking the tip direction.
                b.TipSign = b.OrigTranLocal[b.Axis] < b.OrigCenter[b.Axis] ? -1 : 1;
            }
            int n = st.Blades.Count;
            b.Min = new float[n]; b.Max = new float[n];
            bool measured = true;
            // Measuring stops at the first blade without meshes, and then every blade uses the
            // even split below.
            for (int i = 0; measured && i < n; i++)
                measured = ChunkInterval(st.Blades[i].T, bc.transform, b.Axis, out b.Min[i], out b.Max[i]);
            if (!measured)  // no meshes to read - spread per blade count instead
            {
                // minA is the base end opposite the tip. With size 0.9, center 0, TipSign 1 and
                // three blades, the intervals are -0.45..-0.15, -0.15..0.15 and 0.15..0.45.
                float minA = b.OrigCenter[b.Axis] - b.TipSign * b.OrigSize[b.Axis] * 0.5f;
                float seg = b.OrigSize[b.Axis] / Mathf.Max(1, n);
                for (int i = 0; i < n; i++)
                {
                    float a = minA + b.TipSign * seg * i, a2 = minA + b.TipSign * seg * (i + 1);
                    b.Min[i] = Mathf.Min(a, a2); b.Max[i] = Mathf.Max(a, a2);
                }
            }
            st.BladeCols.Add(b);
        }

        // Reach of a chunk along one of the box's axes: union of every mesh's bounds.
        private static bool ChunkInterval(Transform chunk, Transform boxT, int axis, out float min, out float max)
        {
            // Each mesh is passed to ExtendRange, which updates min and max by reference; with no
            // mesh, false is returned and the sentinels remain.
            min = float.MaxValue; max = float.MinValue;
            bool any = false;
            if (chunk != null) foreach (MeshFilter mf in chunk.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                ExtendRange(mf, boxT, axis, ref min, ref max); any = true;
            }
            return any;
        }

        private void ApplyColliders(SwordState st)
        {
            foreach (BladeCol bc in st.BladeCols)
            {
                if (bc.Box == null) continue;
                int axis = bc.Axis;
                float sgn = bc.TipSign;
                // hi is signed, so minA is the base end and maxA the tip end of the original box
                // in either tip direction.
                float hi = sgn * bc.OrigSize[axis] * 0.5f;
                float minA = bc.OrigCenter[axis] - hi, maxA = bc.OrigCenter[axis] + hi;

                bool any = false; float tip = 0f;
                for (int i = 0; i < st.Blades.Count; i++)
                {
                    Chunk ch = st.Blades[i];
                    if (!ch.Equipped || ch.T == null) continue;
                    // Each equipped blade contributes its far end in the tip direction, and the
                    // furthest one wins.
                    float t = sgn > 0 ? bc.Max[i] : bc.Min[i];
                    tip = !any ? t : (sgn > 0 ? Mathf.Max(tip, t) : Mathf.Min(tip, t));
                    any = true;
                }

                // With no blade equipped, the collider is disabled so the bare hilt deals no stab
                // or slash damage.
                if (!any) { bc.Box.enabled = false; continue; }

                Vector3 size = bc.OrigSize;
                // The box spans from the base to the furthest tip, with a minimum length of 0.005.
                // With center 0, size 0.9 and a tip at 0.15, the size becomes 0.6 and the center
                // -0.15.
                size[axis] = Mathf.Max(0.005f, Mathf.Abs(tip - minA));
                Vector3 center = bc.OrigCenter;
                center[axis] = (tip + minA) * 0.5f;
                bc.Box.size = size;
                bc.Box.center = center;

                if (bc.Tran != null)
                {
                    Vector3 p = bc.OrigTranLocal;
                    // The shift is computed from the original local point each call, so it never
                    // drifts; in the example above, the point moves by -0.3.
                    p[axis] += tip - maxA;                 // move toward the longest blade
                    bc.Tran.position = bc.Box.transform.TransformPoint(p);
                }
                bc.Box.enabled = true;
            }
        }

        // Keep the blade's StabSlash component and box chain live while gameplay configures it.
        private void EnsureStabSlashActive(SwordState st)
        {
            // Activates every inactive object from each of these transforms up to the root, so
            // colliders under hidden parents can work.
            if (st.SS != null) ActivateChain(st.SS.transform, st.Root);
            foreach (BladeCol bc in st.BladeCols)
            {
                if (bc.Box != null) ActivateChain(bc.Box.transform, st.Root);
                if (bc.Tran != null) ActivateChain(bc.Tran, st.Root);
            }
        }

        private static void ActivateChain(Transform t, Transform stopAt)
        {
            // The root itself is never toggled; a transform not under stopAt is walked all the way
            // up to its scene root.
            while (t != null && t != stopAt)
            {
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                t = t.parent;
            }
        }
    }
}
