/*
 * Creates every visual for the laser glasses at runtime: materials, a frame built from scaled
 * primitives and a shared lens mesh, beam line renderers, an impact flash with sparks, pooled wall
 * scorches and a damaged variant. Textures are read once from embedded resources and cached, and
 * generated textures fill in for the lens coating, scorch decal and broken icon. Most builders
 * first call EnsureMaterials, so the shared static materials exist before any renderer uses them.
 * Scorches live in a fixed ring of 48 objects that PlaceScorch reuses and ExpireScorches hides;
 * ExpireScorches must be called repeatedly for them to fade away.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;


namespace VelleVo
{
    internal static class ProceduralModel
    {
        /// <summary>
        /// Lens centres sit at ±EyeHalfSpacing on X in the root's local space, before the root's
        /// size scaling.
        /// </summary>
        internal const float EyeHalfSpacing=0.088f,EyeEmitterZ=0.086f;

        /// <summary>
        /// Keyed by resource filename; a fallback texture is cached too, so a missing image logs
        /// its warning only once.
        /// </summary>
        static readonly Dictionary<string,Texture2D> Textures=new Dictionary<string,Texture2D>();
        static Material _red,_carbon,_titanium,_lens,_softGlow,_beamCore,_beamAura,_impact,_scorchMaterial,_spark;
        static Mesh _lensPrism;

        /// <summary>
        /// Created lazily on first access and separate from EnsureMaterials: an opaque tinted
        /// material with no texture.
        /// </summary>
        internal static Material RedMaterial => _red??(_red=Surface("EmitterFlare", new Color(1,.07f,.065f),null,false));

        static Texture2D Asset(string filename)
        {
            // Returns the cached texture, so every material asking for the same file shares one
            // Texture2D.
            if(Textures.TryGetValue(filename,out Texture2D cached))return cached;
            Texture2D texture=null;
            try{
                string resource="VelleVo.Assets."+filename;
                using(Stream s=typeof(ProceduralModel).Assembly.GetManifestResourceStream(resource))if(s!=null){
                    // The loop keeps reading until the buffer is full because a single Stream.Read
                    // may return fewer bytes than asked; a short read leaves r below the length
                    // and sends the load to the fallback.
                    var data=new byte[(int)s.Length];int r=0;
                    while(r<data.Length){int n=s.Read(data,r,data.Length-r);if(n<=0)break;r+=n;}
                    if(r==data.Length){
                        // Only files named "beam_..." get mipmaps; LoadImage then resizes the 2x2
                        // placeholder to the image's real size.
                        texture=new Texture2D(2,2,TextureFormat.RGBA32,filename.StartsWith("beam_",StringComparison.Ordinal));
                        if(!ImageConversion.LoadImage(texture,data,false)){UnityEngine.Object.Destroy(texture);texture=null;}
                    }
                }
            }catch(Exception e){Debug.LogWarning("[VelleVo] Texture load failed for "+filename+": "+e.Message);}
            if(texture==null){
                Debug.LogWarning("[VelleVo] Embedded texture not found: "+filename+"; using fallback.");
                // A white 2x2 texture keeps the material's tint as the visible colour instead of
                // leaving the slot empty.
                texture=new Texture2D(2,2,TextureFormat.RGBA32,false);texture.SetPixels(new[]{Color.white,Color.white,Color.white,Color.white});texture.Apply();
            }
            texture.name="LG_"+filename;texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;Textures[filename]=texture;return texture;
        }

        static Material Surface(string name,Color tint,string image,bool transparent=false)
        {
            // The shader chain tries HDRP first and falls back to built-in shaders; every property
            // below is set only if the chosen shader has it, so one routine serves all of them.
            Shader shader=Shader.Find("HDRP/Unlit")??Shader.Find("Sprites/Default")??Shader.Find("Unlit/Texture")??Shader.Find("Standard");
            var m=new Material(shader){name="LaserGlasses_"+name};
            if(m.HasProperty("_UnlitColor"))m.SetColor("_UnlitColor",tint);if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",tint);if(m.HasProperty("_Color"))m.SetColor("_Color",tint);
            if(image!=null){Texture2D tex=Asset(image);if(m.HasProperty("_MainTex"))m.SetTexture("_MainTex",tex);if(m.HasProperty("_BaseColorMap"))m.SetTexture("_BaseColorMap",tex);if(m.HasProperty("_UnlitColorMap"))m.SetTexture("_UnlitColorMap",tex);}
            if(transparent){
                // These are HDRP-style transparency switches (surface type 1 = transparent, alpha
                // blending) plus standard src-alpha blending; shaders without them simply skip
                // each call.
                if(m.HasProperty("_SurfaceType"))m.SetFloat("_SurfaceType",1);if(m.HasProperty("_BlendMode"))m.SetFloat("_BlendMode",0);
                if(m.HasProperty("_SrcBlend"))m.SetFloat("_SrcBlend",(float)BlendMode.SrcAlpha);if(m.HasProperty("_DstBlend"))m.SetFloat("_DstBlend",(float)BlendMode.OneMinusSrcAlpha);
                if(m.HasProperty("_AlphaSrcBlend"))m.SetFloat("_AlphaSrcBlend",(float)BlendMode.One);if(m.HasProperty("_AlphaDstBlend"))m.SetFloat("_AlphaDstBlend",(float)BlendMode.OneMinusSrcAlpha);
                // Turning off depth writes and using the Transparent queue lets glows and beams
                // blend over what is behind them without hiding one another.
                if(m.HasProperty("_ZWrite"))m.SetFloat("_ZWrite",0);m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");m.EnableKeyword("_BLENDMODE_ALPHA");m.renderQueue=(int)RenderQueue.Transparent;
            }
            return m;
        }

        static void EnsureMaterials()
        {
            // _carbon acts as the marker for the whole set, since all materials below are created
            // together in one pass.
            if(_carbon!=null)return;
            _carbon=Surface("WovenGraphite",Color.white,"woven_graphite.png");
            _titanium=Surface("BrushedTitanium",new Color(.71f,.76f,.82f),"brushed_titanium.png");
            _lens=Surface("RubyOpticalGlass",Color.white,null);
            // The lens uses the generated ruby coating texture, written into every base-map slot
            // that the shader exposes.
            Texture2D optical=BuildOpticTexture();
            foreach(string p in new[]{"_MainTex","_BaseColorMap","_UnlitColorMap"})if(_lens.HasProperty(p))_lens.SetTexture(p,optical);
            _softGlow=Surface("EmitterCrystal",Color.white,"emitter_crystal.png",true);
            _beamCore=Surface("PrecisionLaserCore",Color.white,"beam_core.png",true);
            _beamAura=Surface("SoftLaserBloom",Color.white,"beam_aura.png",true);
            // Queue 3020 draws the beams after ordinary transparent objects (queue 3000), and
            // alpha testing is turned off so soft beam edges blend rather than being cut.
            foreach(Material m in new[]{_beamCore,_beamAura}){if(m.HasProperty("_AlphaCutoffEnable"))m.SetFloat("_AlphaCutoffEnable",0);m.DisableKeyword("_ALPHATEST_ON");m.renderQueue=3020;}
            _impact=Surface("PrecisionImpact",Color.white,"impact_spark.png",true);
            // Sparks are opaque and tinted orange, with no texture.
            _spark=Surface("HotOrangeSpark",new Color(1f,.64f,.2f),null);
        }

        static readonly GameObject[] Scorches=new GameObject[ScorchLimit];
        static readonly float[] ScorchDeadlines=new float[ScorchLimit];
        /// <summary>
        /// ScorchLimit (48) sizes both arrays; once all slots are used, the 49th scorch
        /// reuses slot 0 and moves the oldest mark.
        /// </summary>
        const int ScorchLimit=48;const float ScorchLifetime=25f;static int _nextScorch;
        static Mesh _scorchMesh;
        internal static void PlaceScorch(Vector3 point,Vector3 normal)
        {
            // The scorch texture is built once: a dark disc whose alpha is full up to radius about
            // 0.6, then fades to zero at 0.94.
            if(_scorchMaterial==null){
                _scorchMaterial=Surface("Scorch",Color.white,null,true);
                var t=new Texture2D(32,32,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp};
                var px=new Color32[32*32];
                for(int y=0;y<32;y++)for(int x=0;x<32;x++){
                    // Maps pixel centres to roughly -0.97..0.97, so r is the distance from the
                    // texture centre in units of the half-width.
                    float cx=(x+0.5f)/16f-1f,cy=(y+0.5f)/16f-1f;
                    float r=Mathf.Sqrt(cx*cx+cy*cy);
                    float alpha=Mathf.Clamp01((0.94f-r)*2.9f);
                    // The colour brightens slightly toward the rim: (13,5,4) at the centre up to
                    // (32,11,4) at r = 1; alpha peaks at 213 of 255.
                    int n=Mathf.RoundToInt(Mathf.Clamp01(r)*19);
                    px[y*32+x]=new Color32((byte)(13+n),(byte)(5+n/3),4,(byte)(alpha*213));
                }
                t.SetPixels32(px);t.Apply(true,true);
                foreach(string p in new[]{"_MainTex","_BaseColorMap","_UnlitColorMap"})if(_scorchMaterial.HasProperty(p))_scorchMaterial.SetTexture(p,t);
            }
            int slot=_nextScorch;_nextScorch=(_nextScorch+1)%ScorchLimit;
            GameObject o=Scorches[slot];
            // Objects are created only the first time a slot is used and are then repositioned on
            // every later reuse.
            if(o==null){
                // Quad primitive whose mesh is swapped for an irregular scorch silhouette.
                o=GameObject.CreatePrimitive(PrimitiveType.Quad);o.name="LaserGlasses_Scorch";
                if(_scorchMesh==null)_scorchMesh=MakeScorchMesh();
                o.GetComponent<MeshFilter>().sharedMesh=_scorchMesh;
                // The collider is removed at once so the decal never blocks raycasts, including
                // the beam that placed it.
                UnityEngine.Object.DestroyImmediate(o.GetComponent<Collider>());var mr=o.GetComponent<MeshRenderer>();
                mr.sharedMaterial=_scorchMaterial;mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;mr.receiveShadows=false;
                Scorches[slot]=o;
            }
            // LookRotation needs an up vector that is not parallel to the facing direction, so
            // floors and ceilings (|normal.y| ≥ 0.95) use forward instead.
            Vector3 up=Mathf.Abs(normal.y)<.95f?Vector3.up:Vector3.forward;
            // Lifting the decal 5 mm along the normal keeps it from z-fighting with the wall; it
            // faces along -normal, flat against the surface.
            o.transform.SetPositionAndRotation(point+normal*.005f,Quaternion.LookRotation(-normal,up));
            // With mesh radius 0.36–0.44, the scale gives a mark about 8–10 cm wide and 6–7 cm
            // tall; the deadline uses unscaled time, so slow motion or pause does not change its
            // 25 s life.
            o.transform.localScale=new Vector3(.11f,.084f,1);ScorchDeadlines[slot]=Time.unscaledTime+ScorchLifetime;o.SetActive(true);
        }

        /// <summary>
        /// A triangle fan: vertex 0 is the centre, and each triangle joins it to two neighbouring
        /// rim points, with the first index left at 0.
        /// </summary>
        static Mesh MakeScorchMesh()
        {
            const int points=18;
            var vertices=new Vector3[points+1];
            var uvs=new Vector2[vertices.Length];
            var triangles=new int[points*3];
            uvs[0]=new Vector2(.5f,.5f);
            for(int i=0;i<points;i++){
                float angle=i*2f*Mathf.PI/points;
                // The radius wobbles between 0.36 and 0.44 for a ragged outline; for example, i =
                // 1 gives 0.4 + 0.04·sin(2.7) ≈ 0.417.
                float radius=.4f+.04f*Mathf.Sin(i*2.7f);
                vertices[i+1]=new Vector3(Mathf.Cos(angle),Mathf.Sin(angle),0)*radius;
                // UVs mirror the vertex layout around (0.5, 0.5), so the rim samples texture
                // radius 0.72–0.88, where alpha is about 0.64 down to 0.17, which feathers the
                // edge.
                uvs[i+1]=uvs[0]+new Vector2(vertices[i+1].x,vertices[i+1].y);
                triangles[i*3+1]=(i+1)%points+1;triangles[i*3+2]=i+1;
            }
            var mesh=new Mesh{name="LaserGlasses_ScorchSilhouette",vertices=vertices,uv=uvs,triangles=triangles};
            mesh.RecalculateNormals();return mesh;
        }

        static float _nextScorchCleanup;
        internal static void ExpireScorches()
        {
            // Throttled to at most one sweep every 0.25 s, so a decal can outlive its 25 s
            // deadline by up to that much.
            float now=Time.unscaledTime;if(now<_nextScorchCleanup)return;_nextScorchCleanup=now+.25f;
            for(int i=0;i<ScorchLimit;i++)if(Scorches[i]!=null&&Scorches[i].activeSelf&&now>=ScorchDeadlines[i])Scorches[i].SetActive(false);
        }

        static Texture2D BuildOpticTexture()
        {
            var t=new Texture2D(128,128,TextureFormat.RGBA32,true);t.name="LaserGlasses_RubyCoating";t.wrapMode=TextureWrapMode.Clamp;t.filterMode=FilterMode.Trilinear;
            var px=new Color32[128*128];
            for(int y=0;y<128;y++)for(int x=0;x<128;x++){
                float u=(x+.5f)/128f,v=(y+.5f)/128f;
                // A Gaussian highlight band runs along v = 0.76 − 0.14u; for example, at u = 0.5
                // it peaks at v = 0.69 and falls off over about ±0.075.
                float glint=Mathf.Exp(-Mathf.Pow((v-.76f+u*.14f)/.075f,2));
                // Edge is 0 at the horizontal centre and 1 at the left and right sides, darkening
                // the ruby tint toward them by up to 70%.
                float edge=Mathf.SmoothStep(0,1,Mathf.Abs(u-.5f)*2);
                var c=Color.Lerp(new Color(.32f,.015f,.035f),new Color(.12f,.012f,.025f),edge*.7f);
                px[y*128+x]=Color.Lerp(c,new Color(.86f,.39f,.43f),glint*.62f);
            }
            // Apply(true, true) builds mipmaps and then frees the CPU copy, so the texture cannot
            // be read or edited afterwards.
            t.SetPixels32(px);t.Apply(true,true);return t;
        }

        static MeshRenderer Part(Transform parent,string name,Vector3 pos,Vector3 scale,Material mat)
        {
            // Parenting with worldPositionStays false makes pos and scale local to the glasses
            // root, so they follow its size and rotation.
            var o=GameObject.CreatePrimitive(PrimitiveType.Cube);o.name=name;o.transform.SetParent(parent,false);o.transform.localPosition=pos;o.transform.localScale=scale;
            var col=o.GetComponent<Collider>();if(col!=null)UnityEngine.Object.DestroyImmediate(col);
            var r=o.GetComponent<MeshRenderer>();r.sharedMaterial=mat;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
            return r;
        }

        /// <summary>Rounded-square ruby optic rather than a circular watch disc.</summary>
        static Mesh RoundedLensMesh()
        {
            // One prism mesh is built once and shared by every rim and lens; SculptedLens sizes
            // each instance through its transform scale.
            if(_lensPrism!=null)return _lensPrism;
            // Vertex layout: 0 is the front centre, 1..n the front ring, n+1 the back centre,
            // n+2..2n+1 the back ring, with z spanning -0.5..0.5.
            const int n=32;
            var vertices=new Vector3[n*2+2];
            var uvs=new Vector2[vertices.Length];
            vertices[0]=new Vector3(0,0,.5f);vertices[n+1]=new Vector3(0,0,-.5f);
            uvs[0]=uvs[n+1]=new Vector2(.5f,.5f);
            for(int i=0;i<n;i++)
            {
                float a=i*Mathf.PI*2/n,c=Mathf.Cos(a),s=Mathf.Sin(a);
                // Raising |cos| and |sin| to the power 0.64 pushes points toward the corners; at
                // 45°, for example, x = y ≈ 0.40 instead of the circle's 0.354, which gives a
                // rounded square.
                float x=Mathf.Sign(c)*Mathf.Pow(Mathf.Abs(c),.64f)*.5f;
                float y=Mathf.Sign(s)*Mathf.Pow(Mathf.Abs(s),.64f)*.5f;
                vertices[i+1]=new Vector3(x,y,.5f);
                vertices[i+n+2]=new Vector3(x,y,-.5f);
                uvs[i+1]=uvs[i+n+2]=new Vector2(x+.5f,y+.5f);
            }
            var triangles=new List<int>(n*12);
            for(int i=0;i<n;i++)
            {
                // Per segment: one front-cap and one back-cap triangle with opposite winding, then
                // two triangles closing the side wall between rings i and j.
                int j=(i+1)%n,fi=1+i,fj=1+j,bi=n+2+i,bj=n+2+j;
                triangles.Add(0);triangles.Add(fi);triangles.Add(fj);
                triangles.Add(n+1);triangles.Add(bj);triangles.Add(bi);
                triangles.Add(fi);triangles.Add(bi);triangles.Add(bj);
                triangles.Add(fi);triangles.Add(bj);triangles.Add(fj);
            }
            var mesh=new Mesh{name="LaserGlasses_RoundedLensPrism",vertices=vertices,uv=uvs,triangles=triangles.ToArray()};
            // Caps and walls share vertices, so RecalculateNormals averages across the edge and
            // the rim shades as rounded rather than sharp.
            mesh.RecalculateNormals();mesh.RecalculateBounds();
            _lensPrism=mesh;
            return mesh;
        }

        static MeshRenderer SculptedLens(Transform parent,string name,Vector3 pos,Vector3 size,Material material)
        {
            var o=new GameObject(name);o.transform.SetParent(parent,false);
            o.transform.localPosition=pos;o.transform.localScale=size;
            o.AddComponent<MeshFilter>().sharedMesh=RoundedLensMesh();
            var r=o.AddComponent<MeshRenderer>();
            r.sharedMaterial=material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
            return r;
        }

        internal static MeshRenderer BuildGlasses(Transform parent,float size,bool foldedForGround=false)
        {
            EnsureMaterials();
            // DamageModel finds the model by this exact child name, so the two must stay the same.
            var root=new GameObject("VX8_VANTA_RubyOptics");root.transform.SetParent(parent,false);root.transform.localScale=Vector3.one*size;
            // The ground version lies flat: rotated -90° about X and raised 1.5 cm.
            if(foldedForGround){root.transform.localRotation=Quaternion.Euler(-90,0,0);root.transform.localPosition=new Vector3(0,.015f,0);}
            Transform frame=root.transform;MeshRenderer optic=null;
            for(int s=-1;s<=1;s+=2)
            {
                float x=s*EyeHalfSpacing;
                // The rim spans z 0.074–0.082 and the lens 0.080–0.084, so the ruby face sits just
                // in front of its frame.
                SculptedLens(frame,s<0?"LeftRim":"RightRim",new Vector3(x,0f,.078f),new Vector3(.150f,.084f,.008f),_carbon);
                var lens=SculptedLens(frame,s<0?"LeftRubyTexturedLens":"RightRubyTexturedLens",new Vector3(x,0f,.082f),new Vector3(.136f,.07f,.004f),_lens);
                // The left lens (s = -1) is built first, so it is the renderer returned to the
                // caller.
                if(optic==null)optic=lens;
                Part(frame,"Hinge",new Vector3(s*.163f,.018f,.074f),new Vector3(.010f,.012f,.012f),_carbon);
                if(foldedForGround)
                    Part(frame,"FoldedTemple",new Vector3(s*.085f,.012f,.064f),new Vector3(.160f,.008f,.006f),_carbon);
                else
                    Part(frame,"TempleArm",new Vector3(s*.166f,.018f,-.045f),new Vector3(.006f,.008f,.240f),_carbon);
            }
            Part(frame,"Bridge",new Vector3(0,.014f,.078f),new Vector3(.030f,.007f,.007f),_carbon);
            return optic;
        }

        /// <summary>
        /// Hidden, collider-free glow sphere using the emitter crystal material.
        /// </summary>
        internal static GameObject MakeGlow(string name)
        {
            // The sphere starts inactive and without a collider, so it neither shows nor blocks
            // anything until the caller enables it.
            EnsureMaterials();
            var o=UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);o.name=name;
            var col=o.GetComponent<UnityEngine.Collider>();if(col!=null)UnityEngine.Object.Destroy(col);
            var r=o.GetComponent<UnityEngine.Renderer>();r.sharedMaterial=_softGlow;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;o.SetActive(false);return o;
        }

        /// <summary>
        /// Impact flash quad and falling spark particles at the beam tip.
        /// </summary>
        internal static LaserContact MakeImpact(string name)
        {
            EnsureMaterials();
            var root=new GameObject(name);
            // This quad carries the impact flash material, not the wall scorch; it starts hidden.
            var flash=GameObject.CreatePrimitive(PrimitiveType.Quad);flash.transform.SetParent(root.transform,false);
            UnityEngine.Object.DestroyImmediate(flash.GetComponent<Collider>());
            var flashRenderer=flash.GetComponent<Renderer>();flashRenderer.sharedMaterial=_impact;flashRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;flashRenderer.receiveShadows=false;flash.SetActive(false);
            // Stopped and cleared straight away so that no particle appears before the settings
            // below are applied.
            var spark=root.AddComponent<ParticleSystem>();spark.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation space leaves emitted sparks where they spawned while the root
            // follows the beam tip.
            var main=spark.main;main.playOnAwake=false;main.loop=true;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=32;
            // Falling molten droplets
            main.gravityModifier=.3f;
            // With emission and shape off, the playing system makes no particles by itself; sparks
            // appear only when they are emitted on demand.
            var emission=spark.emission;emission.enabled=false;
            var shape=spark.shape;shape.enabled=false;
            var sparkRenderer=root.GetComponent<ParticleSystemRenderer>();
            // Teardrop sparks stretched along their (downward) velocity
            sparkRenderer.sharedMaterial=_spark;sparkRenderer.renderMode=ParticleSystemRenderMode.Stretch;sparkRenderer.lengthScale=.75f;sparkRenderer.velocityScale=.022f;sparkRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;sparkRenderer.receiveShadows=false;
            spark.Play();
            return new LaserContact(root,flash,spark);
        }

        internal static LineRenderer MakeBeam(string name,bool aura=false,bool firstPerson=false)
        {
            EnsureMaterials();var l=new GameObject(name).AddComponent<LineRenderer>();l.positionCount=2;
            // Third-person beams are 1.8x wider; a third-person core, for example, starts at
            // 0.0055 × 1.8 = 0.0099 m and ends at 0.00828 m.
            l.startWidth=(aura?.018f:.0055f)*(firstPerson?1f:1.8f);l.endWidth=(aura?.015f:.0046f)*(firstPerson?1f:1.8f);l.useWorldSpace=true;l.alignment=LineAlignment.View;l.numCapVertices=0;l.numCornerVertices=0;l.textureMode=LineTextureMode.Stretch;l.sharedMaterial=aura?_beamAura:_beamCore;
            var g=new Gradient();
            var colorKeys=new[]{
                new GradientColorKey(new Color(1f,.30f,.29f),0),
                new GradientColorKey(aura?new Color(1f,.07f,.08f):new Color(1f,.78f,.73f),.52f),
                new GradientColorKey(new Color(1f,.16f,.13f),1f)};
            // The first-person gradient starts fully transparent at the eyes so the beam does not
            // cover the camera, while the third-person one instead fades to zero at the far end.
            if(firstPerson)g.SetKeys(colorKeys,new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(aura?.030f:.070f,.020f),new GradientAlphaKey(aura?.080f:.32f,.060f),new GradientAlphaKey(aura?.150f:.72f,.170f),new GradientAlphaKey(aura?.110f:.60f,.940f),new GradientAlphaKey(aura?.060f:.30f,1f)});
            else g.SetKeys(colorKeys,new[]{new GradientAlphaKey(aura?.12f:.79f,0),new GradientAlphaKey(aura?.16f:.92f,.06f),new GradientAlphaKey(aura?.14f:.86f,.93f),new GradientAlphaKey(0,1)});
            // Beams start disabled; the caller turns them on and sets both positions in world
            // space.
            l.colorGradient=g;l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;l.enabled=false;return l;
        }


        /// <summary>
        /// Fits the glow fade to the actual first-person ray length, so the
        /// fade stops are measured from the aperture in metres.
        /// </summary>
        internal static void TuneFirstPersonFade(LineRenderer ray,float length)
        {
            // Near-zero lengths are skipped, since dividing the metre distances by them would push
            // every key to its clamp.
            if(ray==null||length<=.001f)return;
            // Whether the ray is an aura is judged only by "Aura" appearing in its GameObject
            // name.
            bool aura=ray.name.IndexOf("Aura",StringComparison.Ordinal)>=0;
            // Each stop is a distance in metres divided by length; for a 10 m ray, for example,
            // the keys fall at 0.012, 0.04 and 0.115 (0.12 m, 0.4 m and 1.15 m).
            float afterApertureFloor=UnityEngine.Mathf.Clamp(.12f/length,.001f,.18f);
            float fadeStart=UnityEngine.Mathf.Clamp(.4f/length,afterApertureFloor+.006f,.49f);
            // The lower clamps keep the keys in strictly increasing order on short rays; for
            // example, a 0.5 m ray gives 0.18, 0.49 and 0.82.
            float fadeEnd=UnityEngine.Mathf.Clamp(1.15f/length,fadeStart+.01f,.82f);
            var gradient=new Gradient();
            gradient.SetKeys(new[]{
                new GradientColorKey(new Color(1f,.31f,.32f),0),
                new GradientColorKey(aura?new Color(1f,.08f,.13f):new Color(1f,.83f,.77f),.55f),
                new GradientColorKey(new Color(1f,.23f,.18f),1)},
                new[]{
                    new GradientAlphaKey(0,0),
                    new GradientAlphaKey(aura?.014f:.045f,afterApertureFloor),
                    new GradientAlphaKey(aura?.055f:.27f,fadeStart),
                    new GradientAlphaKey(aura?.17f:.76f,fadeEnd),
                    new GradientAlphaKey(aura?.13f:.67f,.965f),
                    new GradientAlphaKey(aura?.06f:.36f,1f)});
            ray.colorGradient=gradient;
        }

        // Burn materials applied onto the existing glasses model when it is damaged
        static Material _burntFrame, _fracture;

        /// <summary>Visibly damages the worn glasses: burnt frames and cracked lenses.</summary>
        internal static void DamageModel(Transform parent)
        {
            // Returns silently when the glasses root is missing.
            Transform root=parent.Find("VX8_VANTA_RubyOptics");if(root==null)return;
            if(_burntFrame==null)_burntFrame=Surface("BurntFrame",new Color(.08f,.06f,.057f),null);
            if(_fracture==null)_fracture=Surface("FracturedOptic",new Color(.32f,.25f,.24f),null);
            // Every existing renderer, lenses included, turns burnt; the fracture parts are added
            // after this so they keep their own material.
            foreach(MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))r.sharedMaterial=_burntFrame;
            // Three thin bars per lens, at -35°, 13° and 61°, sit at z 0.085, just in front of the
            // lens face; each call adds six more.
            for(int s=-1;s<=1;s+=2)for(int i=0;i<3;i++)
            {Transform fracture=Part(root,"LensFracture",new Vector3(s*EyeHalfSpacing,.002f,.085f),new Vector3(.003f,.06f,.002f),_fracture).transform;
                fracture.localRotation=Quaternion.Euler(0,0,-35+i*48);}
        }

        static Sprite _brokenIcon;
        /// <summary>Pixel-built icon of broken glasses.</summary>
        internal static Sprite BrokenIcon
        {
            get
            {
                // Built on first use and cached, so all callers share one sprite.
                if(_brokenIcon!=null)return _brokenIcon;
                var t=new Texture2D(64,32,TextureFormat.RGBA32,false);t.filterMode=FilterMode.Point;
                var px=new Color32[64*32];
                for(int y=5;y<27;y++)for(int x=3;x<61;x++)
                {
                    // column is the pixel's column inside its lens: x 4–29 for the left lens and 34–59 for the
                    // right; columns outside those ranges are drawn only in rows 14–17, which
                    // forms the bridge.
                    int column=x<32?x-4:x-34; // two lens rims either side of the pixelated bridge
                    bool rim=column>=0&&column<26;
                    // Bevel is a border of three rows top and bottom and two columns at each lens
                    // side; bridge pixels always fall in it, so they are grey.
                    bool bevel=y<8||y>=24||column<2||column>=24;
                    if(!rim&&(y<14||y>17))continue;
                    // Two slanted cracks inside each lens; at y = 20, for example, the first
                    // covers column 13–15 and the second column 13.
                    bool cut=!bevel&&(Math.Abs(column-8-(y-8)/2)<2||Math.Abs(column-17+(y-8)/3)<1);
                    px[y*64+x]=cut?new Color32(218,161,143,255):bevel?new Color32(94,86,84,255):new Color32(66,30,29,255);
                }
                // Pixels never written stay at Color32 zero, so they are transparent; Apply(false,
                // true) uploads without mipmaps and frees the CPU copy.
                t.SetPixels32(px);t.Apply(false,true);
                _brokenIcon=Sprite.Create(t,new Rect(0,0,64,32),new Vector2(.5f,.5f));
                return _brokenIcon;
            }
        }

        internal static Sprite CreateIcon()
        {
            Texture2D t=Asset("glass_icon.png");
            // The texture is cached by Asset, but each call makes a new Sprite covering the whole
            // image at 100 pixels per unit.
            return Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f),100);
        }
    }
}
