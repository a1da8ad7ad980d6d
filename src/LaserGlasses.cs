/*
 * Defines a pocketable laser-glasses item, its audio clips and two small helper types. The item
 * tracks the owning player's use button and forwards only press and release changes to
 * LaserRuntimeController. It also lets that controller drive sound through SetFiringSound,
 * UpdateFireAudio and PlayExplosionSound, and draws a red screen tint from its RedOpacity. Sound
 * uses two AudioSources: one carries the looping beam, the other plays one-shots so they never cut
 * the loop. LaserAudio must be initialized before the item plays anything; until then every clip
 * is null and each playback call skips it. Each clip comes from an embedded 16-bit mono WAV, or is
 * synthesized when decoding fails.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using GameNetcodeStuff;
#pragma warning disable CS0618
namespace VelleVo
{
    public sealed class LaserGlassesItem : GrabbableObject
    {
        /// <summary>
        /// _audioFiring mirrors whether the beam loop is running, and _nextWarn and _nextWarmup are
        /// Time.time deadlines that rate-limit one-shots.
        /// </summary>
        private bool _audioFiring; private AudioSource _audio, _sfx; private float _nextWarn,_nextWarmup; internal bool UseButtonHeld { get; private set; }
        internal void ClearUseButton()=>UseButtonHeld=false;
        private bool _brokenModel;
        private bool _hiddenByHold;
        private Renderer[] _itemRenderers;
        /// <summary>
        /// Idempotent: _brokenModel makes the damage and the scan-label change happen at most once.
        /// </summary>
        internal void ShowBrokenModel()
        {
            if(_brokenModel)return;
            _brokenModel=true;
            ProceduralModel.DamageModel(transform);
            var scan=GetComponentInChildren<ScanNodeProperties>();
            if(scan!=null)scan.headerText="Broken Laser Glasses";
        }
        public override void Start()
        {
            base.Start();
            // Forces per-item settings at spawn: no battery and hold-to-use, so ItemActivate's
            // buttonDown argument can be read as press (true) or release (false).
            if(itemProperties!=null){itemProperties.requiresBattery=false;itemProperties.holdButtonUse=true;itemProperties.automaticallySetUsingPower=false;}
            // NameToLayer returns -1 for an unknown name, so fixed layer numbers are used as
            // fallbacks here and for the scan node below.
            int layer=LayerMask.NameToLayer("Props");gameObject.layer=layer>=0?layer:6;gameObject.tag="PhysicsProp";
            grabbable=true;
            var collider=GetComponent<BoxCollider>();if(collider!=null)collider.enabled=true;
            var scanNode=transform.Find("ScanNode");
            if(scanNode!=null)
            {
                int scanLayer=LayerMask.NameToLayer("ScanNode");
                scanNode.gameObject.layer=scanLayer>=0?scanLayer:22;
            }
            // An existing AudioSource is reused for the loop, but _sfx is always added new, so the
            // two sources are always distinct.
            _audio=GetComponent<AudioSource>(); if(_audio==null)_audio=gameObject.AddComponent<AudioSource>();
            // Linear rolloff means both sources fall silent beyond 23 units.
            _audio.playOnAwake=false;_audio.spatialBlend=.8f;_audio.rolloffMode=AudioRolloffMode.Linear;_audio.maxDistance=23f;_audio.minDistance=1.5f;
            _sfx=gameObject.AddComponent<AudioSource>(); _sfx.playOnAwake=false;_sfx.loop=false;
            _sfx.spatialBlend=.8f;_sfx.rolloffMode=AudioRolloffMode.Linear;_sfx.minDistance=1.5f;_sfx.maxDistance=23;
            if(Debug.isDebugBuild)Debug.Log("[VelleVo] Spawned item v0.7.29, layer="+gameObject.layer+" grabbable="+grabbable+" battery="+(itemProperties!=null&&itemProperties.requiresBattery)+" holdButton="+(itemProperties!=null&&itemProperties.holdButtonUse));
        }
        public override void Update()
        {
            base.Update();
            LaserRuntimeController.InstanceTick(this);
        }
        private bool HiddenWhileHeld=>isHeld&&playerHeldBy!=null;
        public override void LateUpdate()
        {
            base.LateUpdate();
            // When no longer held, meshes are restored only if this script hid them and the item
            // is not pocketed, so a pocketed item stays invisible.
            if(!HiddenWhileHeld)
            {
                if(_hiddenByHold&&!isPocketed)EnableItemMeshes(true);
                _hiddenByHold=false;
                return;
            }
            _hiddenByHold=true;
            // Renderers, including inactive children, are cached on the first held frame and never
            // refreshed.
            if(_itemRenderers==null)_itemRenderers=GetComponentsInChildren<Renderer>(true);
            foreach(var renderer in _itemRenderers)
            {
                // Meshes are hidden again only when some non-particle renderer has become enabled,
                // so the per-frame cost is just this scan.
                if(renderer!=null&&renderer.enabled&&!(renderer is ParticleSystemRenderer))
                {
                    EnableItemMeshes(false);
                    break;
                }
            }
        }
        public override void ItemActivate(bool used,bool buttonDown=true)
        {
            base.ItemActivate(used,buttonDown);
            // Only the owning client handles input; other clients ignore activation.
            if(playerHeldBy==null||!playerHeldBy.IsOwner)return;
            // Only a real change of button state is forwarded, so repeated calls with the same
            // state do not re-trigger activation, while the tick below still runs on every call.
            if(UseButtonHeld!=buttonDown)
            {
                if(Debug.isDebugBuild)Debug.Log("[VelleVo] v0.7.29 LMB transition="+buttonDown+" itemUsed="+used+" owner="+playerHeldBy.playerUsername);
                UseButtonHeld=buttonDown;
                LaserRuntimeController.InstanceActivation(this,buttonDown);
            }
            LaserRuntimeController.InstanceTick(this);
        }
        /// <summary>
        /// Skipped while the beam loop plays, and limited to one warm-up sound per 0.2 s.
        /// </summary>
        public void PlayWarmupSound(){if(_sfx==null||_audioFiring||Time.time<_nextWarmup)return;_nextWarmup=Time.time+0.2f;if(LaserAudio.Warmup!=null)_sfx.PlayOneShot(LaserAudio.Warmup,0.46f);}
        public void SetFiringSound(bool firing,float heat)
        {
            if(_audio==null)return;
            // Returning on an unchanged state lets callers call this every frame without
            // restarting the loop or repeating the start and stop sounds.
            if(firing==_audioFiring)return; _audioFiring=firing;
            if(firing){_audio.Stop();_audio.clip=LaserAudio.BeamLoop;_audio.loop=true;_audio.volume=.25f;_audio.pitch=1;if(LaserAudio.BeamLoop!=null)_audio.Play();if(_sfx!=null&&LaserAudio.FireStart!=null)_sfx.PlayOneShot(LaserAudio.FireStart,.65f);}
            else {_audio.Stop();_audio.loop=false;_audio.clip=null;if(_sfx!=null&&LaserAudio.PowerDown!=null)_sfx.PlayOneShot(LaserAudio.PowerDown,.37f);}
        }
        public void UpdateFireAudio(float heat,float safe,float forced)
        {
            if(!_audioFiring||_audio==null)return;
            // p is heat's position between safe and forced, with the upper bound kept at least
            // safe+0.5 so the range never collapses. Example: safe 60, forced 100, heat 80 gives p
            // 0.5, pitch 1.08, volume 0.295 and a warning every 0.725 s.
            float p=Mathf.InverseLerp(safe,Mathf.Max(safe+.5f,forced),heat);
            _audio.pitch=Mathf.Lerp(1,1.16f,p);_audio.volume=Mathf.Lerp(.25f,.34f,p);
            // Warnings play only above safe, and the interval shrinks from 1.15 s toward 0.3 s as
            // p rises.
            if(heat>safe&&Time.time>=_nextWarn){_nextWarn=Time.time+Mathf.Lerp(1.15f,.3f,p);if(_sfx!=null&&LaserAudio.Warning!=null)_sfx.PlayOneShot(LaserAudio.Warning,.43f);}
        }
        /// <summary>
        /// Stops both sources and clears _audioFiring without the power-down sound, so a later
        /// SetFiringSound(false, …) returns early and stays silent.
        /// </summary>
        public void PlayExplosionSound(){_audioFiring=false;if(_audio!=null){_audio.Stop();_audio.loop=false;_audio.clip=null;}if(_sfx!=null)_sfx.Stop();}
        public override void EquipItem()
        {
            base.EquipItem();
            UseButtonHeld=false;
            EnableItemMeshes(false);
            // For the holder, audio becomes almost fully 2D so their own beam is not panned around
            // their head; pocket and discard restore 0.8.
            if(playerHeldBy!=null&&playerHeldBy.IsOwner)
            {
                if(_audio!=null)_audio.spatialBlend=.05f;
                if(_sfx!=null)_sfx.spatialBlend=.05f;
            }
            LaserRuntimeController.InstanceEquip(this,true);
        }
        public override void PocketItem()
        {
            // The release is sent before UseButtonHeld is cleared, so the controller sees a button
            // held at pocket time as let go.
            if(UseButtonHeld)LaserRuntimeController.InstanceActivation(this,false);
            UseButtonHeld=false;
            LaserRuntimeController.InstanceEquip(this,false); SetFiringSound(false,0);
            if(_audio!=null)_audio.spatialBlend=.8f;
            if(_sfx!=null)_sfx.spatialBlend=.8f;
            // Meshes are hidden after the base call, so hidden is the final state; DiscardItem
            // below shows them after its base call instead.
            base.PocketItem();
            EnableItemMeshes(false);
        }
        public override void DiscardItem()
        {
            if(UseButtonHeld)LaserRuntimeController.InstanceActivation(this,false);
            UseButtonHeld=false;
            LaserRuntimeController.InstanceEquip(this,false); SetFiringSound(false,0);
            if(_audio!=null)_audio.spatialBlend=.8f;
            if(_sfx!=null)_sfx.spatialBlend=.8f;
            base.DiscardItem();
            EnableItemMeshes(true);
        }
        void OnGUI()
        {
            // InstanceGUI runs on every OnGUI call, but the tint is drawn only for the owning
            // holder who is alive and not in the terminal, chat or quick menu.
            LaserRuntimeController.InstanceGUI();
            if(playerHeldBy==null||!playerHeldBy.IsOwner||!isHeld||isPocketed||playerHeldBy.isPlayerDead||playerHeldBy.inTerminalMenu||playerHeldBy.isTypingChat||(playerHeldBy.quickMenuManager!=null&&playerHeldBy.quickMenuManager.isMenuOpen))return;
            float opacity=LaserRuntimeController.RedOpacity;
            if(opacity<=0)return;
            // The previous GUI.color is restored afterwards so later GUI drawing is not tinted;
            // depth -2 puts the overlay in front of depth-0 GUI.
            var oldC=GUI.color;GUI.depth=-2;GUI.color=new Color(.95f,.065f,.075f,opacity);
            GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);
            GUI.color=oldC;
        }
    }
    internal sealed class ExplosionPulse:MonoBehaviour
    {
        /// <summary>
        /// Over 0.38 s the scale grows from 0.4 to 3.3, and the renderer turns off once n reaches
        /// 0.75, about 0.285 s in; after that the scale stays at 3.3.
        /// </summary>
        float _time; void Update(){_time+=Time.deltaTime;float n=Mathf.Clamp01(_time/.38f);transform.localScale=Vector3.one*Mathf.Lerp(.4f,3.3f,n);var r=GetComponent<Renderer>();if(r!=null)r.enabled=n<.75f;}
    }
    internal static class LaserAudio
    {
        internal static AudioClip Pickup,Drop,Pocket,Warmup,FireStart,BeamLoop,PowerDown,Warning,Explode;
        internal static void Initialize()
        {
            // Only Pickup is checked, which is enough because Load always returns a clip, decoded
            // or synthesized, so one pass fills every field.
            if(Pickup!=null)return;
            Pickup=Load("audio_pickup.wav","LaserGlassPickup",.1f,440,940,.14f);
            Drop=Load("audio_drop.wav","LaserGlassDrop",.16f,145,80,.38f);
            Pocket=Load("audio_pocket.wav","LaserGlassPocket",.09f,780,660,.1f);
            Warmup=Load("audio_warmup.wav","LaserGlassActivate",.36f,240,1110,.14f);
            FireStart=Load("audio_firestart.wav","LaserGlassFireStart",.2f,1080,220,.2f);
            BeamLoop=Load("audio_beamloop.wav","LaserGlassBeamLoop",.36f,160,380,.25f,true);
            PowerDown=Load("audio_powerdown.wav","LaserGlassPowerDown",.18f,560,160,.2f);
            Warning=Load("audio_warning.wav","LaserGlassOverheatWarning",.23f,900,1520,.22f);
            Explode=Load("audio_explode.wav","LaserGlassExplosion",.66f,210,45,.88f);
        }
        /// <summary>
        /// The parameters after filename are used only by the synthesized fallback.
        /// </summary>
        private static AudioClip Load(string filename,string fallbackName,float seconds,float fromHz,float toHz,float noise,bool loop=false)
        {
            try
            {
                string resource="VelleVo.Audio."+filename;
                using(Stream stream=typeof(LaserAudio).Assembly.GetManifestResourceStream(resource))
                {
                    if(stream==null)throw new IOException("resource missing: "+resource);
                    using(BinaryReader reader=new BinaryReader(stream))
                    {
                        // The RIFF size field is read and ignored; the loop below walks chunks up
                        // to the real stream length.
                        string riff=new string(reader.ReadChars(4));reader.ReadInt32();string wave=new string(reader.ReadChars(4));
                        if(riff!="RIFF"||wave!="WAVE")throw new InvalidDataException("invalid WAV header");
                        int sampleRate=0;ushort channels=0,bits=0,format=0;byte[] data=null;
                        // Each chunk is an 8-byte id and size header; unknown chunks and any fmt
                        // bytes past 16 are skipped by seeking to next, plus one pad byte when
                        // size is odd.
                        while(stream.Position+8<=stream.Length)
                        {
                            string id=new string(reader.ReadChars(4));int size=reader.ReadInt32();long next=stream.Position+size;
                            if(size<0||next>stream.Length)throw new InvalidDataException("invalid WAV chunk");
                            if(id=="fmt "){if(size<16)throw new InvalidDataException("bad WAV format chunk");format=reader.ReadUInt16();channels=reader.ReadUInt16();sampleRate=reader.ReadInt32();reader.ReadInt32();reader.ReadUInt16();bits=reader.ReadUInt16();}
                            else if(id=="data")data=reader.ReadBytes(size);
                            stream.Position=next+(size&1);
                        }
                        // Accepts only uncompressed PCM (format 1), mono, 16-bit, 8–48 kHz, with a
                        // non-empty, even-length data chunk; anything else falls to the catch.
                        if(format!=1||channels!=1||bits!=16||sampleRate<8000||sampleRate>48000||data==null||data.Length<2||data.Length%2!=0)throw new InvalidDataException("expected 16-bit mono PCM WAV");
                        float[] samples=new float[data.Length/2];
                        // Little-endian signed 16-bit to float: bytes FF 7F give 32767, about
                        // 0.99997, and bytes 00 80 give -32768, exactly -1.
                        for(int i=0;i<samples.Length;i++)samples[i]=(short)(data[2*i]|(data[2*i+1]<<8))/32768f;
                        AudioClip clip=AudioClip.Create("VX8_"+filename,samples.Length,1,sampleRate,false);
                        if(!clip.SetData(samples,0))throw new IOException("failed to upload WAV samples");return clip;
                    }
                }
            }
            catch(Exception ex)
            {
                // Any failure lands here: a missing resource, a bad header, an unsupported format
                // or a failed SetData.
                Debug.LogWarning("[VelleVo] Could not decode "+filename+": "+ex.Message+"; using procedural emergency sound instead.");
                return Make(fallbackName,seconds,fromHz,toHz,noise,loop);
            }
        }
        private static AudioClip Make(string name,float seconds,float fromHz,float toHz,float noise,bool loop=false)
        {
            // At least 64 samples at 22050 Hz, for example 0.1 s gives 2205. The fixed seed makes
            // every fallback clip identical from run to run.
            int count=Mathf.Max(64,Mathf.RoundToInt(22050*seconds));AudioClip clip=AudioClip.Create(name,count,1,22050,false);float[] data=new float[count];float phase=0;uint seed=1923;
            for(int i=0;i<count;i++)
            {
                // Phase is accumulated rather than computed as hz times time, which keeps the
                // waveform continuous while the frequency sweeps linearly from fromHz to toHz.
                float n=(float)i/(count-1);float hz=Mathf.Lerp(fromHz,toHz,n);phase+=hz/22050f*Mathf.PI*2;
                // A linear congruential step; 16 middle bits are mapped to [-1, 1) and scaled by
                // noise.
                seed=seed*1664525+1013904223;float white=(((seed>>8)&65535)/32768f-1)*noise;
                // Loops fade over the first and last 2% (min(n, 1-n)*50 reaches 1 at n = 0.02) so
                // the seam stays quiet. One-shots rise over the first 1/30 and decay as
                // (1-n)^0.75, or ^1.3 when the name contains "Explosion".
                float env=loop?Mathf.Min(1,Mathf.Min(n,1-n)*50):Mathf.Min(1,n*30)*Mathf.Pow(1-n,name.Contains("Explosion")?1.3f:.75f);
                // A sine plus a partial at 2.02 times its frequency, with noise, enveloped and
                // clamped to ±0.8.
                data[i]=Mathf.Clamp((Mathf.Sin(phase)*.28f+Mathf.Sin(phase*2.02f)*.13f+white)*env,-.8f,.8f);
            }
            clip.SetData(data,0);return clip;
        }
    }
    internal sealed class LaserContact
    {
        /// <summary>
        /// Root, Flash and Sparks are fixed at construction; the other fields are mutable
        /// per-contact state.
        /// </summary>
        public readonly GameObject Root,Flash; public readonly ParticleSystem Sparks; public Collider LastCollider; public Vector3 LastScorch; public float NextBurst;
        public LaserContact(GameObject root,GameObject flash,ParticleSystem sparks){Root=root;Flash=flash;Sparks=sparks;}
    }
}
