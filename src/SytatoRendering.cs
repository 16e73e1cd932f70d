/*
 * Three independent camera-side components. The first is an editor-only frame-time overlay with
 * hotkeys for V-Sync and a frame cap. The second is a grass renderer that culls instances by
 * distance and issues instanced draw calls every Update. The third is an image effect that runs a
 * tonemap shader over the camera output. They share no state. Only the tonemapper reads an outside
 * value, a brightness multiplier from GraphicsSettings, and only in play mode.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Newtonsoft.Json.Linq;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;



public class SytatoFps : MonoBehaviour
{
    /// <summary>
    /// Ring buffer of the last 600 unscaled frame times; i is the next slot to write and count is
    /// how many slots are filled, capped at 600.
    /// </summary>
    private float[] dts = new float[600];
    private int i;
    private int count;
    /// <summary>
    /// L cycles through these: -1 means no target rate. cap starts at 0, but targetFrameRate is not
    /// set until the first press, which selects 144.
    /// </summary>
    private int[] caps = { -1, 144, 60 };
    private int cap;
    private GUIStyle style;

    void Start()
    {
        // Outside the editor the component removes itself, so builds never show the overlay.
        if (!Application.isEditor) Destroy(this);
    }

    void Update()
    {
        dts[i] = Time.unscaledDeltaTime;
        i = (i + 1) % dts.Length;
        count = Mathf.Min(count + 1, dts.Length);
        var k = Keyboard.current;
        if (k != null && k.vKey.wasPressedThisFrame)
            QualitySettings.vSyncCount = QualitySettings.vSyncCount == 0 ? 1 : 0;
        if (k != null && k.lKey.wasPressedThisFrame)
        {
            cap = (cap + 1) % caps.Length;
            Application.targetFrameRate = caps[cap];
        }
    }

    void OnGUI()
    {
        // At least 10 samples are needed before the statistics are drawn.
        if (count < 10) return;
        if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
        var s = new float[count];
        System.Array.Copy(dts, s, count);
        System.Array.Sort(s);
        float sum = 0; foreach (var v in s) sum += v;
        float avg = sum / count;
        // Uses the sorted copy: with 600 samples the index is 594, the sixth-longest frame.
        float p99 = s[Mathf.Min(count - 1, (int)(count * 0.99f))];
        float worst = s[count - 1];
        float var = 0; foreach (var v in s) var += (v - avg) * (v - avg);
        // Standard deviation as a percentage of the mean, e.g. avg 16.7 ms and deviation 1.67 ms
        // gives 10.
        float cv = Mathf.Sqrt(var / count) / avg * 100;
        string t = $"{1f / avg:0} FPS   ort {avg * 1000:0.0} ms   en kötü %1 {p99 * 1000:0.0} ms   en uzun {worst * 1000:0} ms   sapma %{cv:0}\n"
            + $"V-Sync: {(QualitySettings.vSyncCount > 0 ? "AÇIK" : "KAPALI")} (V)   "
            + $"sınır: {(caps[cap] < 0 ? "yok" : caps[cap].ToString())} (L)   "
            + $"ekran {Screen.currentResolution.refreshRateRatio.value:0} Hz   {SystemInfo.graphicsDeviceName}";
        // The black copy is drawn one pixel down-right as a drop shadow under the coloured text.
        GUI.color = Color.black; GUI.Label(new Rect(13, 11, 1400, 60), t, style);
        GUI.color = new Color(1, .9f, .5f); GUI.Label(new Rect(12, 10, 1400, 60), t, style);
    }
}


public class SytatoGrass : MonoBehaviour
{
    [System.Serializable]
    public class Batch
    {
        public Mesh mesh;
        public Material material;
        public Matrix4x4[] matrices;   // world
    }

    public Batch[] batches;
    public float drawDistance = 140f;

    /// <summary>
    /// Scratch buffer shared by every batch; when it fills it is drawn and refilled from 0, so 2500
    /// visible instances become draws of 1023, 1023 and 454.
    /// </summary>
    readonly Matrix4x4[] buf = new Matrix4x4[1023];

    void Update()
    {
        var cam = Camera.main;
        if (!cam || batches == null) return;
        var cp = cam.transform.position;
        float d2 = drawDistance * drawDistance;
        foreach (var b in batches)
        {
            if (!b.mesh || !b.material) continue;
            // Shadows OFF + receive ON.
            var rp = new RenderParams(b.material) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true };
            int n = 0;
            foreach (var m in b.matrices)
            {
                // Sadece yanal (XZ) uzaklik.
                float dx = m.m03 - cp.x, dz = m.m23 - cp.z;
                if (dx * dx + dz * dz > d2) continue;
                buf[n++] = m;
                if (n == buf.Length) { Graphics.RenderMeshInstanced(in rp, b.mesh, 0, buf, n, 0); n = 0; }
            }
            if (n > 0) Graphics.RenderMeshInstanced(in rp, b.mesh, 0, buf, n, 0);
        }
    }
}


[RequireComponent(typeof(Camera))][ExecuteAlways]
public class SytatoTonemap : MonoBehaviour
{
    public Shader shader;
    public float exposure = 0.85f;
    Material mat;

    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // Runs in edit mode too (ExecuteAlways). The material is created lazily and hidden so it
        // is never saved with the scene.
        if (!shader) shader = Shader.Find("Hidden/Sytato/Tonemap");
        if (!mat && shader) mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        // Without a material the frame is copied unchanged, so the camera still shows an image.
        if (!mat) { Graphics.Blit(src, dst); return; }
        // The GraphicsSettings brightness scales exposure only in play mode; in the editor the
        // factor is 1.
        mat.SetFloat("_Exposure", exposure * (Application.isPlaying ? GraphicsSettings.Bright : 1f));
        Graphics.Blit(src, dst, mat);
    }
}
