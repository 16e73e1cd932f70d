/*
 * Derives a shared time of day from the wall clock and darkens the scene's lighting to match. A
 * persistent singleton, created by Capture, snapshots the scene's raw sun, ambient, fog and
 * background values and works on a cloned skybox. LateUpdate rebuilds every value from that
 * snapshot whenever the night factor changes noticeably. Release stops the updates, and Dirty
 * forces the next frame to reapply.
 */
using System;
using System.Globalization;
using UnityEngine;

// Gece/gündüz döngüsü: gerçek zamana (unix) dayalı, tüm istemciler aynı saati görür.
// 21:00-03:00 gece, 19-21 ve 03-05 geçiş.
public class KDayNight : MonoBehaviour
{
    public const float CYCLE_SEC = 7200f;
    // Test kancası: KZ_HOUR ortam değişkeni ile saat sabitlenir
    static readonly float forced = float.TryParse(Environment.GetEnvironmentVariable("KZ_HOUR"), NumberStyles.Float,
        CultureInfo.InvariantCulture, out float h) ? h : -1f;

    /// <summary>
    /// Unix seconds modulo 7200 map onto 24 hours, so one in-game day lasts two real hours.
    /// Example: 3600 s into the cycle is 12.0. A non-negative KZ_HOUR overrides the clock.
    /// </summary>
    public static float Hour => forced >= 0f ? forced : (float)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d % CYCLE_SEC / CYCLE_SEC * 24d);
    public static float Night
    {
        get
        {
            float h = Hour;
            if (h >= 21f || h < 3f) return 1f;
            // Eases from 0 at 19:00 to 1 at 21:00 (20:00 gives 0.5), and from 1 at 03:00 back to 0
            // at 05:00.
            if (h >= 19f) return Mathf.SmoothStep(0f, 1f, (h - 19f) / 2f);
            if (h < 5f) return Mathf.SmoothStep(1f, 0f, (h - 3f) / 2f);
            return 0f;
        }
    }

    static KDayNight I;
    Light sun;
    float sunI;                  // sahnenin ham aydinlatma degerleri
    Color sunC, ambSky, ambEq, ambGr, fogC, bg;
    Material sky;
    float skyExp, skyAtm;
    bool ok;
    Camera cam;
    /// <summary>
    /// -1 is at least 1 away from any night factor, so the next LateUpdate always applies the
    /// lighting.
    /// </summary>
    float last = -1f;

    public static void Capture(Camera cam)
    {
        if (!I)
        {
            var go = new GameObject("GeceGunduz");
            UnityEngine.Object.DontDestroyOnLoad(go);
            I = go.AddComponent<KDayNight>();
        }
        I.Grab(cam);
    }
    public static void Release() { if (I) I.ok = false; }
    public static void Dirty() { if (I) I.last = -1f; }

    void Grab(Camera c)
    {
        cam = c;
        sun = RenderSettings.sun;
        if (!sun)
        {
            var ls = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            foreach (var l in ls) if (l.type == LightType.Directional) { sun = l; break; }
        }
        // Needs both a skybox and a directional light. Otherwise ok stays false and LateUpdate
        // does nothing.
        ok = RenderSettings.skybox != null && sun;
        if (!ok) return;
        sunI = sun.intensity;
        sunC = sun.color;
        ambSky = RenderSettings.ambientSkyColor;
        ambEq = RenderSettings.ambientEquatorColor;
        ambGr = RenderSettings.ambientGroundColor;
        fogC = RenderSettings.fogColor;
        bg = cam ? cam.backgroundColor : Color.black;

        // skybox kopyalanir: paylasilan materyal degistirilmez
        sky = new Material(RenderSettings.skybox);
        RenderSettings.skybox = sky;
        // Missing skybox properties default to 1 and are skipped when applying.
        skyExp = sky.HasProperty("_Exposure") ? sky.GetFloat("_Exposure") : 1f;
        skyAtm = sky.HasProperty("_AtmosphereThickness") ? sky.GetFloat("_AtmosphereThickness") : 1f;
        last = -1f;
    }

    // Ham degerlerden her seferinde yeniden hesaplanir: gece duzeltmesi birikmez
    void LateUpdate()
    {
        if (!ok || !sun) return;
        float n = Night;
        // Blends a colour toward a blue-tinted grey of its own brightness, scaled by k, by the
        // night factor n. At n = 0 the colour is unchanged.
        Color Dark(Color c, float k) => Color.Lerp(c, new Color(c.grayscale * 0.62f, c.grayscale * 0.74f, c.grayscale * 1.1f) * k, n);
        // Changes under 0.002 are skipped, which avoids refreshing lighting every frame.
        if (Mathf.Abs(n - last) < 0.002f) return;
        last = n;
        var moon = new Color(0.55f, 0.65f, 1f);
        // At full night, the sun drops to 42% intensity and takes on a pale blue.
        sun.intensity = Mathf.Lerp(sunI, sunI * 0.42f, n);
        sun.color = Color.Lerp(sunC, moon, n);
        RenderSettings.ambientSkyColor = Dark(ambSky, 0.8f);
        RenderSettings.ambientEquatorColor = Dark(ambEq, 0.75f);
        RenderSettings.ambientGroundColor = Dark(ambGr, 0.7f);
        RenderSettings.fogColor = Dark(fogC, 0.4f);
        if (cam) cam.backgroundColor = Dark(bg, 0.4f);
        if (sky.HasProperty("_Exposure"))
            sky.SetFloat("_Exposure", Mathf.Lerp(skyExp, skyExp * 0.3f, n));
        if (sky.HasProperty("_AtmosphereThickness"))
            sky.SetFloat("_AtmosphereThickness", Mathf.Lerp(skyAtm, skyAtm * 0.6f, n));
        // Rebuilds the ambient environment lighting so the changed skybox and ambient colours take
        // effect.
        DynamicGI.UpdateEnvironment();
    }
}
