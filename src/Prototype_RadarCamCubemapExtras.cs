/*
 * Runs the radar as a single shared instance: it draws instanced dots from 65536 random sphere
 * directions and samples two cubemaps captured by its camera. One cubemap is primary (read by
 * shaders) while the other is refreshed. Each LateUpdate uploads per-material properties, sets
 * shader values through SetMaterialProps and draws the dots, with fewer at low power. Once
 * scanTimeS has passed since the last pulse, it renders one cubemap face per frame into the
 * secondary map, then swaps them, records the pulse time and positions, and plays the ping. Pips
 * call SetMaterialProps on their own materials, so they see the same state.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class Prototype_RadarCamCubemapExtras : NetworkBehaviour
{
    #region types

    [System.Serializable]
    public struct RadarMaterialProps {
        public Color color;
        public float pulsePeriod;
        public int dotShape;
        public float dotSize;
    }
    #endregion
    
    /// <summary>
    /// Set by the most recently enabled radar; pips and the prediction marker read it.
    /// </summary>
    public static Prototype_RadarCamCubemapExtras instance;
    public Mesh mesh;
    public Shader dotInstanceCubeMapShader;

    public float blipDelayS = 0.01f;

    public readonly SyncVar<float> scanTimeS = new SyncVar<float>(5);

    public float scale = 0.05f;
    public float forwardMax = 20;
    public float randomness = 1;
    public float zoom = 1;
    public float dotScale = 0.1f;
    public float dotScaleMin = 0.01f;
    public List<RadarMaterialProps> radarMaterialProps = new List<RadarMaterialProps>();
    private List<Vector3> radarMaterialPropsSource = new List<Vector3>();
    public float _MinScaleDist = 3;
    public float rejectionDist = 50;
    public float maxDistance = 1.5f;

    public AudioClip pingSound;
    private AudioSource audioSource;
    
    private GraphicsBuffer radarMaterialsBuffer;
    /// <summary>
    /// 65536 sphere samples, the upper limit on dots drawn per frame.
    /// </summary>
    private const int BUFFER_SIZE = 1 << 16;

    

    Camera cam;

    float lastBlip;
    GraphicsBuffer sphereSamplesBuffer;
    RenderTexture cubemapA, cubemapB;
    RenderParams renderParams;
    /// <summary>
    /// 0 while waiting for a pulse to finish; otherwise a one-bit mask naming the cubemap face to
    /// render next.
    /// </summary>
    int cubemapFaceFilter = 0;
    /// <summary>
    /// Positions at the latest and previous pulse; the shader receives the current position's
    /// offset from each.
    /// </summary>
    Vector3 posAtPulse;
    Vector3 posAtLastPulse;
    private PoweredTileBehavior poweredTileBehavior;

    void OnEnable() {
        instance = this;
        poweredTileBehavior = GetComponentInParent<PoweredTileBehavior>();
        audioSource = GetComponent<AudioSource>();
        cam = GetComponent<Camera>();
        cam.enabled = false;
        cam.GetUniversalAdditionalCameraData().renderShadows = false;
        renderParams = new RenderParams(new Material(dotInstanceCubeMapShader));

        cubemapA = new RenderTexture(512, 512, 32, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        cubemapA.dimension = TextureDimension.Cube;
        cubemapA.name = gameObject.name + " Render Texture A";

        cubemapB = new RenderTexture(512, 512, 32, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        cubemapB.dimension = TextureDimension.Cube;
        cubemapB.name = gameObject.name + " Render Texture B";
        
        // Stride of three floats holds one Vector3 per sample.
        sphereSamplesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, BUFFER_SIZE, sizeof(float) * 3);
        List<Vector3> samples = new List<Vector3>();
        for (int i = 0; i < BUFFER_SIZE; i++) {
            samples.Add(Random.onUnitSphere);
        }
        
        sphereSamplesBuffer.SetData(samples, 0, 0, samples.Count);

        radarMaterialsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 512, sizeof(float) * 3 * 2);
        
        cubemapFaceFilter = 0;
        StartRadarCapture();
    }

    /// <summary>
    /// Frees the GPU resources and the material created in OnEnable.
    /// </summary>
    void OnDisable() {
        cubemapA?.Release();
        cubemapB?.Release();
        sphereSamplesBuffer?.Release();
        radarMaterialsBuffer?.Release();
        Destroy(renderParams.material);
    }

    public void SetMaterialProps(Material mat)
    {
        mat.SetFloat("_Scale", dotScale);
        mat.SetFloat("_MinScale", dotScaleMin);
        mat.SetFloat("_CurTime", Time.time);
        mat.SetBuffer("_RadarMaterialsBuffer", radarMaterialsBuffer);
        mat.SetBuffer("_SphereSamplesBuffer", sphereSamplesBuffer);
        // P is the last fully captured cubemap and S the other one.
        mat.SetTexture("_CubemapP", cubemapAIsP ? cubemapA : cubemapB);
        mat.SetTexture("_CubemapS", cubemapAIsP ? cubemapB : cubemapA);
        mat.SetFloat("_PingStartTime", lastBlip);
        // Floored at 0.01 because OffsetScanTime allows 0 and the delay divides elapsed time.
        mat.SetFloat("_PingDelay", Mathf.Max(0.01f, scanTimeS.Value));
        mat.SetFloat("_PingDistance", forwardMax);
        mat.SetFloat("_RejectionDist", rejectionDist);
        mat.SetFloat("_Zoom", zoom);
        mat.SetMatrix("_RadarLocalToWorldMatrix", transform.localToWorldMatrix);
        mat.SetMatrix("_RadarWorldToLocalMatrix", transform.worldToLocalMatrix);
        mat.SetFloat("_MaxDistance", maxDistance);
        mat.SetVector("_WPOffsetOld", transform.position - posAtLastPulse);
        mat.SetVector("_WPOffset", transform.position - posAtPulse);
        mat.SetVector("_RoomBoundsMax", roomBoundMax);
        mat.SetVector("_RoomBoundsMin", roomBoundMin);
        
        mat.SetColor("_ColorA", colorA);
        mat.SetFloat("_DistA", distA);
        mat.SetColor("_ColorB", colorB);
        mat.SetFloat("_DistB", distB);
        mat.SetColor("_ColorC", colorC);
        mat.SetFloat("_DistC", distC);
        mat.SetColor("_ColorD", colorD);
        mat.SetFloat("_DistD", distD);
    }
    
    public Vector3 roomBoundMax;
    public Vector3 roomBoundMin;
    
    public Color colorA;
    public float distA;
    public Color colorB;
    public float distB;
    public Color colorC;
    public float distC;
    public Color colorD;
    public float distD;

    bool cubemapAIsP = true;
    
    void LateUpdate() {
        Shader.SetGlobalVector("_RadarCamPosWS", cam.transform.position);
        Shader.SetGlobalFloat("_RadarCamFarPlane", cam.farClipPlane);
        Shader.SetGlobalFloat("_RadarCamNearPlane", cam.nearClipPlane);
        
        radarMaterialPropsSource.Clear();
        for (int i = 0; i < radarMaterialProps.Count; i++) {
            var props = radarMaterialProps[i];
            // A fully transparent colour is sent as (-1, -1, -1) in place of its RGB.
            if (props.color.a == 0) {
                radarMaterialPropsSource.Add(new Vector3(-1, -1, -1));
            } else {
                radarMaterialPropsSource.Add(new Vector3(props.color.r, props.color.g, props.color.b));
            }
            // Each props entry becomes two Vector3 values: colour first, then shape, size and
            // pulse period.
            radarMaterialPropsSource.Add(new Vector3(props.dotShape, props.dotSize, props.pulsePeriod));
        }
        
        radarMaterialsBuffer.SetData(radarMaterialPropsSource);
        
        // Fraction of the scan elapsed; for example, 2.5 s into a 5 s scan gives 0.5, and it holds
        // at 1 until the capture ends.
        var pulseProgress = Mathf.Clamp01((Time.time - lastBlip) / Mathf.Max(0.01f, scanTimeS.Value));
        
        renderParams.layer = gameObject.layer;
        renderParams.worldBounds = new Bounds(transform.position, Vector3.one * 20);
        renderParams.shadowCastingMode = ShadowCastingMode.Off;
        renderParams.material.renderQueue = 2500;
        SetMaterialProps(renderParams.material);
        
        // Power 1 draws 65536/12 = 5461 dots and power 0 draws 65536/24 = 2730; other values draw
        // all 65536.
        int totalCount = BUFFER_SIZE;
        if (poweredTileBehavior.Power == 1)
            totalCount /= 12;
        if (poweredTileBehavior.Power == 0)
            totalCount /= 24;
        
        Graphics.RenderMeshPrimitives(ref renderParams, mesh, 0, totalCount);

        if (cubemapFaceFilter == 0) {
            // A finished pulse starts capture on the next frame with face bit 1.
            if (pulseProgress == 1f) {
                cubemapFaceFilter = 1;
                return;
            }
        }
        else {
            // Captures into the secondary map, so shaders keep reading a complete primary map
            // during the six frames.
            cam.RenderToCubemap(cubemapAIsP ? cubemapB : cubemapA, cubemapFaceFilter);
            // The mask steps through 1, 2, 4, 8, 16 and 32, one face per frame; reaching 64 means
            // all six faces are done.
            cubemapFaceFilter <<= 1;
            if (cubemapFaceFilter == (1 << 6)) {
                cubemapFaceFilter = 0;
                // Resetting lastBlip restarts pulseProgress at 0 for the next scan.
                lastBlip = Time.time;
                cubemapAIsP = !cubemapAIsP;
                posAtLastPulse = posAtPulse;
                posAtPulse = transform.position;
                audioSource.PlayOneShot(pingSound);
            }
        }
    }

    /// <summary>
    /// Both cubemaps are fully captured at start, so the first swap never exposes an empty map.
    /// </summary>
    void StartRadarCapture() {
        Shader.SetGlobalVector("_RadarCamPosWS", cam.transform.position);
        Shader.SetGlobalFloat("_RadarCamFarPlane", cam.farClipPlane);
        Shader.SetGlobalFloat("_RadarCamNearPlane", cam.nearClipPlane);
        cam.RenderToCubemap(cubemapA);
        cam.RenderToCubemap(cubemapB);
        posAtPulse = transform.position;
        posAtLastPulse = transform.position;
        lastBlip = Time.time;
    }

    [ServerRpc(RequireOwnership = false)]
    public void OffsetScanTime(float delta) {
        // Any client may call; the scan time never drops below 0.
        scanTimeS.Value = Mathf.Max(0, scanTimeS.Value + delta);
    }
}
