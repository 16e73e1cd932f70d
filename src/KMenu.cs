/*
 * Drives the main menu from the first loading bar to entering the game. It covers login, server
 * choice, character selection, creation and look editing, plus the 3D showcase scene behind them.
 * Boot runs BootCo, which waits for shared data and models, builds the showcase, plays the intro
 * and opens the login or server screen. Each screen is rebuilt from scratch through NewScreen and
 * talks to the server only through the Api coroutine, which routes the reply to an ok or err
 * callback. Static loading-screen fields are shared with the rest of the game through ShowLoading,
 * SetLoading and HideLoading, while Update and LateUpdate animate the scene and camera until mode
 * becomes "game".
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>Ana menü: giriş, sunucu/karakter seçimi, yaratma + 3D vitrin sahnesi.</summary>
public class KMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. The static loading helpers use it to start coroutines and to reach the last
    /// screenshot; when it is missing they fall back to immediate removal.
    /// </summary>
    public static KMenu Instance;

    // ================ AĞ ================

    static JObject S => KData.Shared;
    /// <summary>
    /// The game singleton, re-read on every access so it is never cached before it exists.
    /// </summary>
    SytatoGame G => SytatoGame.Instance;

    const PickingMode IGN = PickingMode.Ignore;
    /// <summary>
    /// NewScreen removes this element before creating the next one, so only one menu screen exists
    /// at a time.
    /// </summary>
    VisualElement scr;          // aktif ekran kökü
    /// <summary>
    /// Set only on a successful login and cleared by "Farklı Hesap"; AccName falls back to the
    /// remembered name when it is null.
    /// </summary>
    static string sessUser;     // son giriş yapılan hesap
    /// <summary>
    /// Backing field for Token; assign through the property so the API client and web HUD stay in
    /// sync.
    /// </summary>
    static string token;
    /// <summary>
    /// Selected server id; 0 means none, and SelectScreen then sends the user back to the server
    /// list.
    /// </summary>
    static int server;
    /// <summary>
    /// Filled from KZ_AUTO during boot and each cleared after one use, so automatic login and
    /// character entry happen only once.
    /// </summary>
    string autoUser, autoPass, autoChar;
    static Texture2D radial;
    static string ver;
    /// <summary>
    /// Replaced on each StartGame, with the previous texture destroyed first; ShowLoading uses it
    /// as the loading background.
    /// </summary>
    Texture2D shot;             // oyuna girerken çekilen ekran görüntüsü
    static VisualElement loadEl;       // yükleme ekranı
    static VisualElement loadFill;
    static VisualElement loadRun;      // çalışan kahraman
    static VisualElement loadStrip;
    static Label loadText;
    static string loadCls;
    /// <summary>
    /// loadP is the target progress set by SetLoading, and loadShown is the value drawn by TickLoad
    /// as it eases toward loadP.
    /// </summary>
    static float loadP, loadShown;
    /// <summary>
    /// Counts fade-out coroutines still running, so LoadingVisible stays true until the last fading
    /// screen has been removed.
    /// </summary>
    static int loadFading;

    /// <summary>
    /// Both overloads escape angle brackets so server text cannot inject rich-text tags into
    /// labels.
    /// </summary>
    static string Esc(string s) => UiKit.EscapeAngleBrackets(s);
    static string Esc(JToken t) => UiKit.EscapeAngleBrackets(KData.Str(t, ""));

    /// <summary>
    /// Reads the "remember me" record, a JSON object with "u" (user name) and optionally "token".
    /// An empty or unparsable value yields null, and callers treat null as not remembered.
    /// </summary>
    static JObject RemGet()
    {
        try
        {
            string raw = PlayerPrefs.GetString("kz_rem", "");
            return raw.Length > 0 ? JObject.Parse(raw) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Passing null deletes the record; otherwise it is stored compactly. Save runs in both cases
    /// so the change survives a crash.
    /// </summary>
    static void RemSet(JObject v)
    {
        if (v == null) PlayerPrefs.DeleteKey("kz_rem");
        else PlayerPrefs.SetString("kz_rem", v.ToString(Newtonsoft.Json.Formatting.None));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Every assignment, null included, also pushes the value to the API client and calls
    /// KWebHud.Preload.
    /// </summary>
    static string Token
    {
        get => token;
        set
        {
            token = value;
            SytatoApi.Token = value;
            KWebHud.Preload();
        }
    }

    /// <summary>
    /// Prefers the account of this session, otherwise the remembered name, otherwise an empty
    /// string.
    /// </summary>
    static string AccName() => sessUser ?? KData.Str(RemGet()?["u"], "");

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Sends a request under "/api", as POST when a body is given and as GET otherwise. A 2xx
    /// status calls ok with the data, or with an empty object when the reply had none. Any other
    /// status, including 0 when the fetch never answered, calls err with the translated "error"
    /// field or a fixed fallback text, plus the raw data.
    /// </summary>
    IEnumerator Api(string path, JObject body, System.Action<JToken> ok, System.Action<string, JToken> err)
    {
        long code = 0;
        JToken data = null;
        yield return SytatoApi.Fetch(body != null ? "POST" : "GET", "/api" + path, body, (long c, JToken j) => { code = c; data = j; });
        // A 401 on the server or character endpoints means the session token is stale, so it is
        // dropped; a later boot then shows the login screen instead of the server list.
        if (code == 401 && (path.StartsWith("/characters") || path == "/servers")) Token = null;
        if (code < 200 || code >= 300)
        {
            var o = data as JObject;
            string msg = o != null && o["error"] != null ? KI18n.Translate((string)o["error"]) : null;
            err(string.IsNullOrEmpty(msg) ? "Sunucuya ulaşılamadı." : msg, data);
        }
        else ok(data ?? new JObject());
    }

    /// <summary>
    /// Entry point. KWebHud.Prewarm runs before the boot coroutine starts.
    /// </summary>
    public void Boot()
    {
        KWebHud.Prewarm();
        StartCoroutine(BootCo());
    }

    /// <summary>
    /// Hides the generic UI root while the menu owns the screen, then waits for the UI root, shared
    /// data, the game instance and its models, each a frame at a time.
    /// </summary>
    IEnumerator BootCo()
    {
        if (UiRoot.Instance)
        {
            UiRoot.Instance.doc.rootVisualElement.style.display = DisplayStyle.None;
            UiRoot.Instance.enabled = false;
        }
        while (UiKit.Root == null) yield return null;
        // The first loading screen has no background image and no class, so Runner picks a random
        // running hero.
        loadEl = BuildLoad(null, null);
        SetLoading(0, "Modeller yükleniyor...");
        float p = 0;
        while (KData.Shared == null || G == null || !G.models)
        {
            // Fake progress while waiting: it gains .6 per second, is capped at .95 and scaled by
            // .85, so the bar tops out near .81. After one second p is .6 and the bar shows .51.
            p = Mathf.Min(.95f, p + Time.unscaledDeltaTime * .6f);
            SetLoading(p * .85f);
            yield return null;
        }
        SetLoading(.85f, "Dünya inşa ediliyor...");
        // Two empty frames let the "building world" text and the bar render before BuildShowcase
        // blocks the frame.
        yield return null;
        yield return null;
        bool failed = false;
        try { BuildShowcase(); }
        catch (System.Exception ex)
        {
            SetLoading(.85f, "Yükleme hatası: " + ex.Message);
            Debug.LogException(ex);
            failed = true;
        }
        // On a build error the loading screen stays up with the message, and boot stops there.
        if (failed) yield break;
        SetLoading(1);
        yield return null;
        loadEl.RemoveFromHierarchy();
        loadEl = null;
        mode = "login";
        showT = 0;
        // Restores a remembered session token, or null when none was stored.
        Token = KData.Str(RemGet()?["token"], null);
        // Yerel sunucuda geliştirme için otomatik giriş ("kullanıcı:şifre[:karakter]").
        string auto = "";
        // KZ_AUTO is read only when the API base is a local address. Its value is split on spaces
        // or colons: "u1:p1" gives user u1, password p1 and autoChar "*" (first character), while
        // a third part names a character.
        if (SytatoApi.Base.StartsWith("http://localhost") || SytatoApi.Base.StartsWith("http://127.0.0.1"))
            auto = System.Environment.GetEnvironmentVariable("KZ_AUTO") ?? "";
        var parts = auto.Split(new[] { ' ', ':' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {
            autoUser = parts[0];
            autoPass = parts[1];
            autoChar = parts.Length > 2 ? parts[2] : "*";
            // Clears any remembered token so the automatic path always goes through a real login
            // with the given credentials.
            Token = null;
            LoginScreen();
            yield break;
        }
        yield return PlayIntro();
        showT = 0;
        // A restored token skips the login form and goes straight to the server list; if that
        // token turns out stale, the server request fails and returns to login.
        if (Token != null) ServerScreen();
        else LoginScreen();
    }

    /// <summary>Yumuşak nokta (şeffaf kenar; mipmap kapalı).</summary>
    static Texture2D Radial()
    {
        // The texture is built once and cached in the static field.
        if (radial) return radial;
        const int n = 256;
        // Half-float RGBA with no mip chain keeps the fade smooth and avoids mip blending at the
        // transparent border.
        radial = new Texture2D(n, n, TextureFormat.RGBAHalf, false);
        radial.wrapMode = TextureWrapMode.Clamp;
        radial.filterMode = FilterMode.Bilinear;
        var px = new Color[n * n];
        // Fixed seed, so the dither noise is the same on every run.
        var rnd = new System.Random(7);
        for (int j = 0; j < n; j++) for (int i = 0; i < n; i++)
        {
            // Maps the pixel centre to -1..1. Pixel 128 gives x = 128.5/256*2-1 ≈ .004, so d ≈ 0
            // in the middle and reaches 1 at the inner edge of the circle.
            float x = (i + .5f) / n * 2 - 1, y = (j + .5f) / n * 2 - 1;
            float d = Mathf.Clamp01(Mathf.Sqrt(x * x + y * y));
            // Alpha is a smoothstep falloff squared, 1 at the centre and 0 at d = 1 or beyond,
            // which gives a soft, tight core.
            float a = Mathf.SmoothStep(0, 1, 1 - d); a *= a;
            // Adds up to ±1.5/255 of noise to break up banding, then clamps back to 0..1.
            a = Mathf.Clamp01(a + ((float)rnd.NextDouble() - .5f) * 3 / 255f);
            px[j * n + i] = new Color(1, 1, 1, a);
        }
        radial.SetPixels(px);
        radial.Apply();
        return radial;
    }

    static VisualElement Glow(VisualElement parent, Color c, string cls = null)
    {
        return UiKit.Glow(parent, c, cls);
    }

    /// <summary>
    /// Full-screen intro overlay that animates for at most 4.2 seconds, then fades out over .9
    /// seconds and removes itself. The caller waits for it with yield return.
    /// </summary>
    IEnumerator PlayIntro()
    {
        // Ateşböceği parçacıklar + parlayan logo.
        var ov = UiKit.Div("full m-intro", UiKit.Root);
        var glow = Glow(ov, new Color(1f, .55f, .15f, .50f), "m-intro-glow");
        var flare = Glow(ov, new Color(1f, .85f, .5f, .9f));
        flare.style.position = Position.Absolute; flare.style.height = 60;
        var logo = UiKit.Img("ui/sytato-logo", "m-intro-logo", ov);
        var embers = new List<VisualElement>();
        // The 26 ember glows are spread across the width by 4 + (i*37 % 92) percent. For example i
        // = 3 gives 111 % 92 = 19, so 23%.
        for (int i = 0; i < 26; i++)
        {
            var em = Glow(ov, new Color(1f, .69f, .31f), "m-ember");
            em.style.width = em.style.height = 12;
            em.style.left = Length.Percent(4 + i * 37 % 92);
            embers.Add(em);
        }
        // Tıklayarak ya da herhangi bir tuşla geçilebilir.
        bool ended = false;
        float t = 0;
        bool snd = false;
        // A click on the overlay sets ended, and the loop exits on the next frame.
        UiKit.Click(ov, () => ended = true);
        while (!ended && t < 4.2f)
        {
            t += Time.unscaledDeltaTime;
            // The whoosh sound plays once, at 1.3 s, which is the peak of the glow pulse below.
            if (!snd && t >= 1.3f) { snd = true; KAudio.Instance?.Play("logo_whoosh", 1f, 1f, 40); }
            // The .05 s delay ignores key presses in the very first frame.
            if (t > .05f && Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) ended = true;
            // Simge büyüyüp beliriyor...
            float k = Mathf.SmoothStep(0, 1, t / 1.4f);
            logo.style.opacity = k;
            logo.style.scale = new StyleScale(new Scale(Vector2.one * (.86f + .14f * k)));
            // ...parlama beliriyor, sonra sönüyor...
            float f = Mathf.Exp(-(t - 1.3f) * (t - 1.3f) * 10f);
            glow.style.opacity = .30f * k + .70f * f;
            // ...kıvılcım logonun üstünden geçiyor.
            float u = Mathf.Clamp01((t - 1.2f) / .8f);
            flare.style.width = 900f * u;
            flare.style.opacity = t < 1.2f ? 0f : Mathf.Clamp01(1.4f - u) * .9f;
            // Ateşböcekleri zaman içinde yukarı akıyor.
            for (int i = 0; i < embers.Count; i++)
            {
                // Each ember has a start delay de in 0..3 s and a cycle length of 2.5..4.9 s. For
                // i = 5, de = 1.35 and dur = 2.5, so at t = 2.6 s p2 = .5, which puts it at 47.5%
                // height at full opacity (sin of pi/2).
                float de = i * .27f % 3f, dur = 2.5f + (i % 5) * .6f;
                float p2 = t < de ? 0 : ((t - de) / dur % 1f);
                embers[i].style.bottom = Length.Percent(p2 * 95);
                embers[i].style.opacity = t < de ? 0 : Mathf.Sin(p2 * Mathf.PI);
            }
            yield return null;
        }
        // The fade uses unscaled time like the main loop, so it also runs when the game time scale
        // is 0.
        for (float u = 0; u < .9f; u += Time.unscaledDeltaTime)
        {
            ov.style.opacity = 1 - u / .9f;
            yield return null;
        }
        ov.RemoveFromHierarchy();
    }

    /// <summary>
    /// Modal listing the CREDITS table. Each entry is a three-item array rendered as one row, and a
    /// click on the dark backdrop itself, not on the panel, closes it.
    /// </summary>
    void CreditsModal()
    {
        var bg = UiKit.Div("m-modal", UiKit.Root);
        var box = UiKit.Panel(bg, "m-credits", "Kaynaklar", () => bg.RemoveFromHierarchy());
        VisualElement note = UiKit.Txt("Oyundaki tüm modeller, ikonlar ve kütüphaneler ücretsiz paketlerdir. Teşekkürler!", "note", box);
        note.style.marginTop = 0; note.style.marginBottom = 10;
        var sc = new ScrollView(ScrollViewMode.Vertical);
        sc.AddToClassList("kscroll");
        sc.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sc.style.flexGrow = 1;
        box.Add(sc);
        foreach (JArray c in (JArray)S["CREDITS"])
        {
            var row = UiKit.Div("m-cr-row", sc.contentContainer);
            UiKit.Txt(Esc(c[0]), "m-cr-w", row, "nunito");
            UiKit.Txt(Esc(c[1]), "m-cr-a", row);
            UiKit.Txt(Esc(c[2]), "m-cr-l", row, "nunito");
        }
        // Comparing target with bg ignores clicks that bubble up from the panel or its rows.
        bg.RegisterCallback<ClickEvent>(e => { if (e.target == bg) bg.RemoveFromHierarchy(); });
    }

    // ================ EKRANLAR ================

    VisualElement NewScreen()
    {
        // Destroys the previous screen, so any element references held from it stop being on
        // screen; Rebuild relies on this and resets those references.
        scr?.RemoveFromHierarchy();
        scr = UiKit.Div("full", UiKit.Root);
        scr.pickingMode = PickingMode.Ignore;
        var dim = UiKit.Div("full", scr);
        dim.pickingMode = PickingMode.Ignore; UiKit.Skin(dim, "shade_r");
        var vg = UiKit.Div("full", scr);
        vg.pickingMode = PickingMode.Ignore; UiKit.Skin(vg, "vignette");
        // Sosyal bağlantılar: sol altta tek sıra.
        var soc = UiKit.Div("m-soc", scr);
        // Each social button plays the click sound before running its action.
        void SBtn(string icon, string label, System.Action fn)
        {
            var b = UiKit.Div("m-sb", soc);
            UiKit.Skin(b, "ib");
            if (icon != null) UiKit.Img("kui2/skin/" + icon, null, b);
            UiKit.Txt(label, "m-sb-t", b, "nunito").pickingMode = PickingMode.Ignore;
            UiKit.Click(b, () => { KAudio.Instance?.Play("click", .5f); fn(); });
        }
        soc.pickingMode = PickingMode.Ignore;
        SBtn("soc_web", "Web Sitesi", () => KApp.OpenSite("web"));
        SBtn("soc_discord", "Discord", KApp.OpenDiscord);
        SBtn("soc_instagram", "Instagram", () => KApp.OpenSite("instagram"));
        SBtn("soc_tiktok", "TikTok", () => KApp.OpenSite("tiktok"));
        SBtn(null, "Kaynaklar", CreditsModal);
        UiKit.Btn("Oyundan Çık", "btn_red", KApp.Quit, scr, "m-quit");
        // The version label ignores picking so it never blocks clicks on the scene.
        var vt = (Label)UiKit.Txt("Sytato " + Version(), "m-ver", scr); vt.pickingMode = PickingMode.Ignore;
        return scr;
    }

    static string Version()
    {
        // The version text is loaded once: the kdata/version text asset trimmed, or the
        // application version when that asset is missing.
        if (ver == null)
        {
            var ta = Resources.Load<TextAsset>("kdata/version");
            ver = ta ? ta.text.Trim() : Application.version;
        }
        return ver;
    }

    static void Logo(VisualElement s)
    {
        UiKit.Img("ui/sytato-logo", "m-logo", s);
    }

    // ================ GİRİŞ ================
    static Label Lbl(string t, VisualElement p) { return UiKit.Txt(UiKit.ToUpperTurkish(t), "lbl", p, "nunito"); }

    /// <summary>
    /// Swaps the 9-slice skin on hover. Callers only attach it to items that are not selected, so
    /// selected rows keep their highlight.
    /// </summary>
    static void HoverSkin(VisualElement e, string off, string on)
    {
        e.RegisterCallback<PointerEnterEvent>(_ => UiKit.Skin(e, on));
        e.RegisterCallback<PointerLeaveEvent>(_ => UiKit.Skin(e, off));
    }

    static void OnEnter(VisualElement e, System.Action fn)
    {
        // Registered in the trickle-down phase, so the container sees Enter before the focused
        // text field does. StopPropagation keeps the field from also acting on the key.
        e.RegisterCallback<KeyDownEvent>(ev =>
        {
            if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
            {
                fn();
                ev.StopPropagation();
            }
        }, TrickleDown.TrickleDown);
    }

    /// <summary>
    /// Builds the login form. msg is shown escaped as an error, while info is inserted as rich text
    /// without escaping.
    /// </summary>
    void LoginScreen(string msg = "", string info = "")
    {
        // Resets the scene hero to the frozen default warrior before the form is drawn.
        HeroPose();
        mode = "login";
        var s = NewScreen();
        Logo(s);
        var box = UiKit.Panel(s, "m-box", "Hesap Girişi");
        Lbl("Kullanıcı adı", box);
        var userField = UiKit.Field(box, max: 16);
        Lbl("Şifre", box);
        var passwordField = UiKit.Field(box, password: true);
        // "göster/gizle" — kendi etiketiyle: sekme sırasına girmesin.
        var eyeToggle = UiKit.Txt("göster", "m-eye", null, "nunito");
        passwordField.hierarchy.Add(eyeToggle);
        void TogglePassword()
        {
            passwordField.isPasswordField = !passwordField.isPasswordField;
            eyeToggle.text = passwordField.isPasswordField ? "göster" : "gizle";
        }
        UiKit.Click(eyeToggle, TogglePassword);
        // A stored record pre-ticks "remember me"; its user name is filled in further down.
        var rem = RemGet();
        var rememberCheck = UiKit.Check(box, "Beni hatırla", rem != null, null);
        var infoL = UiKit.Txt(info, "m-info", box); UiKit.Show(infoL, info.Length > 0);
        var err = UiKit.Txt(Esc(msg), "err", box);
        void ShowInfo(string html)
        {
            infoL.text = html;
            UiKit.Show(infoL, true);
        }
        // Doğrulanmamış hesap: tek tıkla doğrulama mailini yeniden yolla.
        VisualElement resend = null;
        bool busy = false;
        // Asks the server to resend the verification mail using the typed credentials. Success
        // hides the button and reports either that the account is already verified or the e-mail
        // address the mail went to.
        void Resend()
        {
            err.text = "";
            StartCoroutine(Api("/resend", new JObject { ["username"] = userField.value.Trim(), ["password"] = passwordField.value },
                r =>
                {
                    UiKit.Show(resend, false);
                    ShowInfo(KData.Bool(r["already"])
                        ? "Hesabın zaten onaylı, giriş yapabilirsin."
                        : "Yeni onay maili <b>" + Esc(r["email"]) + "</b> adresine gönderildi.");
                },
                (m, _d) => { err.text = Esc(m); }));
        }
        resend = UiKit.Btn("Onay mailini tekrar gönder", "btn_gh", Resend, box);
        resend.style.marginBottom = 8;
        UiKit.Show(resend, false);
        var row2 = UiKit.Div("m-row2", box);
        // The busy flag drops repeated submits, from Enter or the button, while a login request is
        // still pending.
        void Submit()
        {
            if (busy) return;
            err.text = "";
            UiKit.Show(resend, false);
            var user = userField.value.Trim();
            var pass = passwordField.value;
            var remember = UiKit.Checked(rememberCheck);
            busy = true;
            StartCoroutine(Api("/login", new JObject { ["username"] = user, ["password"] = pass },
                r =>
                {
                    busy = false;
                    Token = (string)r["token"];
                    sessUser = user;
                    // With "remember me" on, both name and token are stored, so the next boot
                    // skips the login form; otherwise the record is deleted.
                    RemSet(remember ? new JObject { ["u"] = user, ["token"] = Token } : null);
                    ServerScreen();
                },
                (m, data) =>
                {
                    busy = false;
                    // If another screen replaced this one meanwhile, the label has left the panel
                    // and the reply is ignored.
                    if (err.panel == null) return;      // ekran bu arada kapandıysa
                    err.text = Esc(m);
                    // Doğrulanmadıysa doğrulama mailini yeniden gönderme düğmesini göster.
                    if (KData.Bool(data?["needVerify"])) UiKit.Show(resend, true);
                }));
        }
        UiKit.Btn("Giriş Yap", "btn", Submit, row2);
        UiKit.Div("m-gap", row2);
        // Hesap oluşturma ve şifre sıfırlama tarayıcıda açılan sayfada yapılır.
        void OpenRegister()
        {
            KApp.OpenSite("kayit");
            ShowInfo("Kayıt sayfası tarayıcında açıldı (<b>oyun-sitesi.example</b>). Kaydı bitirip e-postandaki bağlantıyla hesabını onayla, sonra buradan giriş yap.");
        }
        UiKit.Btn("Kayıt Ol", "btn_gh", OpenRegister, row2);
        var links = UiKit.Div("m-lnk", box);
        void OpenPasswordReset()
        {
            KApp.OpenSite("sifre");
            ShowInfo("Şifre sıfırlama sayfası tarayıcında açıldı. E-postana gelen bağlantıyla yeni şifreni belirle.");
        }
        UiKit.Click(UiKit.Txt("Şifremi unuttum", "lnk", links, "nunito"), OpenPasswordReset);
        var other = UiKit.Txt("Farklı hesapla giriş yap", "lnk", links, "nunito");
        UiKit.Show(other, false);
        // Forgets the remembered account and clears the form, including the checkbox, so the next
        // login starts fresh.
        void SwitchAccount()
        {
            RemSet(null);
            userField.value = ""; passwordField.value = ""; UiKit.SetChecked(rememberCheck, false);
            UiKit.Show(other, false);
            userField.Focus();
        }
        UiKit.Click(other, SwitchAccount);
        // A remembered name is prefilled and the "other account" link appears, so the user only
        // has to type the password.
        if (rem != null && KData.Str(rem["u"], "").Length > 0) { userField.value = (string)rem["u"]; UiKit.Show(other, true); }
        // Enter girişi tetikler.
        OnEnter(box, Submit);
        // Focus goes to the password when a name is already filled. It is scheduled 50 ms later
        // because the fields are not ready for focus while the tree is still being built.
        TextField first = userField.value.Length > 0 ? passwordField : userField;
        void FocusFirst() => first.Focus();
        box.schedule.Execute(FocusFirst).StartingIn(50);
        // Automatic login fills the fields and submits once; autoUser is cleared first so a failed
        // login returns to a normal form.
        if (autoUser != null)
        {
            userField.value = autoUser; passwordField.value = autoPass;
            autoUser = null;
            Submit();
        }
    }

    // ================ SUNUCU SEÇ ================

    static JObject LookOf(JObject c)
    {
        return new JObject { ["race"] = c["race"], ["gender"] = c["gender"], ["face"] = c["face"], ["hair"] = c["hair"] };
    }

    /// <summary>Karakter kartındaki envanter özeti (slot → {id,plus}).</summary>
    static JObject GearOf(JObject c)
    {
        // The "items" field holds a JSON string. When it is missing, the card shows just the
        // class's tier-1 quest armor, for example "q_rogue_armor_1" for an assassin.
        string raw = KData.Str(c["items"], null);
        if (string.IsNullOrEmpty(raw))
            return new JObject { ["armor"] = new JObject { ["id"] = ItemId((string)c["cls"], "armor", 1, true), ["plus"] = 0 } };
        try
        {
            var o = JObject.Parse(raw);
            var eq = o["eq"] as JObject ?? new JObject();
            var r = new JObject();
            foreach (var kv in eq)
            {
                var e = kv.Value as JObject;
                // Slots whose item id has no definition in the data are skipped, so the avatar
                // never receives an unknown item.
                if (e == null || KData.Item(KData.Str(e["id"], "")) == null) continue;   // tanımı olmayan eşya
                r[kv.Key] = e;
            }
            return r;
        }
        catch { return new JObject(); }
    }

    /// <summary>
    /// Maps an online count to a label and colour: 300 or more is full (red), 120..299 busy
    /// (orange), anything lower normal (green). For example 150 gives "Yoğun".
    /// </summary>
    internal static (string, string) ServerStatus(int n)
    {
        if (n >= 300) return ("Dolu", "#ff6a5a");
        if (n >= 120) return ("Yoğun", "#ffb040");
        return ("Normal", "#7cf07a");
    }

    /// <summary>
    /// Uses Unity's Random; an int range excludes n, so the result is 0..n-1.
    /// </summary>
    internal static int RandomIndex(int n) => Random.Range(0, n);

    /// <summary>
    /// Fetches the server list and builds the screen inside the success callback. A failure returns
    /// to login with the error message.
    /// </summary>
    void ServerScreen()
    {
        StartCoroutine(Api("/servers", null, j =>
        {
            var list = j as JArray ?? new JArray();
            HeroPose();
            mode = "login";
            var s = NewScreen();
            Logo(s);
            var box = UiKit.Panel(s, "m-box", "Sunucu Seç");
            foreach (JObject srv in list)
            {
                var (status, color) = ServerStatus((int)KData.Num(srv["online"], 0));
                int id = (int)srv["id"];
                var tag = KData.Str(srv["tag"], "");
                int chars = (int)KData.Num(srv["chars"], 0);
                var row = UiKit.Div("m-srv", box);
                row.pickingMode = PickingMode.Position;
                // The current server row is drawn selected and gets no hover swap.
                UiKit.Skin(row, id == server ? "op_sel" : "op");
                if (id != server) HoverSkin(row, "op", "op_sel");
                UiKit.Txt(Esc(srv["name"]), "m-srv-n", row, "nunito");
                if (tag.Length > 0) UiKit.Txt(UiKit.ToUpperTurkish(KI18n.Translate(tag)), "m-tag", row, "nunito", 900);
                UiKit.Txt(chars > 0 ? chars + " karakter" : "", "m-srv-c", row);
                UiKit.Div("m-dot", row).style.backgroundColor = UiKit.Hex(color);
                UiKit.Txt(status, "m-srv-s", row, "nunito").style.color = UiKit.Hex(color);
                string svName = KData.Str(srv["name"], "");
                // The name is copied out so the click closure keeps its own row's value.
                UiKit.Click(row, () =>
                {
                    KAudio.Instance?.Play("click", .5f);
                    server = id;
                    ServerName = svName;
                    SelectScreen();
                });
            }
            var r = UiKit.Div("m-row2", box);
            r.style.marginTop = 4;
            // Logging out drops the token but keeps only the remembered user name, if there was
            // one, so the next boot shows the login form with the name filled.
            UiKit.Btn("Çıkış", "btn_gh", () =>
            {
                Token = null;   // "Beni hatırla" açıksa kullanıcı adı korunuyor
                var kept = RemGet();
                if (kept != null) RemSet(new JObject { ["u"] = kept["u"] });
                LoginScreen();
            }, r);
            UiKit.Div("m-gap", r);
            UiKit.Btn("Farklı Hesap", "btn_gh", () => { Token = null; sessUser = null; RemSet(null); LoginScreen(); }, r);
            UiKit.Txt((AccName().Length > 0 ? "Hesap: <b><color=#f6dc9c>" + Esc(AccName()) + "</color></b> · " : "") + "Hesabın tüm sunucularda ortak; karakterlerin seçtiğin sunucuda kalır.", "note", box);
            // Automatic mode picks the first server in the list and goes straight on to character
            // selection.
            if (autoChar != null && list.Count > 0) { server = (int)list[0]["id"]; ServerName = KData.Str(list[0]["name"], ""); SelectScreen(); }
        },
        (m, _d) => LoginScreen(m)));
    }

    /// <summary>Yaratma/düzenleme formunun seçimleri.</summary>
    class Form { public string cls = "warrior", gender = "m", name = ""; public int race, face, hair; }

    /// <summary>
    /// Starting look per gender: "f" gets the female preset and any other value the male one.
    /// </summary>
    static KAvatar.LookSel DefLook(string g)
    {
        return g == "f" ? new KAvatar.LookSel { face = 2, hair = 6, beard = 0, HairColor = 3, EyeIndex = 1, skin = 0 }
                        : new KAvatar.LookSel { face = 0, hair = 1, beard = 0, HairColor = 0, EyeIndex = 0, skin = 0 };
    }
    /// <summary>
    /// Reads one look field by key. Any key that is not face, hair, beard, hc or eye falls through
    /// to skin, and SetLookV follows the same rule.
    /// </summary>
    static int LookV(KAvatar.LookSel l, string k) =>
        k == "face" ? l.face : k == "hair" ? l.hair : k == "beard" ? l.beard : k == "hc" ? l.HairColor : k == "eye" ? l.EyeIndex : l.skin;
    static void SetLookV(ref KAvatar.LookSel l, string k, int v)
    {
        if (k == "face") l.face = v; else if (k == "hair") l.hair = v; else if (k == "beard") l.beard = v;
        else if (k == "hc") l.HairColor = v; else if (k == "eye") l.EyeIndex = v; else l.skin = v;
    }

    /// <summary>
    /// Without a server it falls back to the server list. Otherwise it loads that server's
    /// characters, and relog carries the values a return from the game passes in.
    /// </summary>
    void SelectScreen(JObject relog = null)
    {
        if (server == 0) { ServerScreen(); return; }
        StartCoroutine(Api($"/characters?server={server}", null, j =>
            SelectScreenWith(j as JArray ?? new JArray(), relog),
            (m, _d) => LoginScreen(m)));
    }

    void SelectScreenWith(JArray chars, JObject relog)
    {
        // Compares by character id; only used when relog is not null.
        bool MatchesRelog(JObject c) => (int)c["id"] == (int)relog["charId"];
        bool MatchesAutoChar(JObject c) => autoChar == "*" || (string)c["name"] == autoChar;

        var rk = relog != null ? chars.OfType<JObject>().FirstOrDefault(MatchesRelog) : null;
        // A relog without a look request enters the game again at once with the given notice
        // message.
        if (rk != null && !KData.Bool(relog["look"])) { StartGame(rk, KData.Str(relog["msg"], "")); return; }
        if (autoChar != null)
        {
            var ac = chars.OfType<JObject>().FirstOrDefault(MatchesAutoChar);
            autoChar = null;
            // Automatic entry takes the named character, or the first one for "*". When no match
            // is found it falls through to the normal screen.
            if (ac != null) { StartGame(ac); return; }
        }
        // ---- seçim/yaratma modeli (ırk hesabın ilk karakterinden) ----
        int? SelectedId = rk != null ? (int)rk["id"] : (chars.Count > 0 ? (int)chars[0]["id"] : (int?)null);
        // The first character's race locks race choice for new characters on this account.
        int? lockRace = chars.Count > 0 ? (int)chars[0]["race"] : (int?)null;
        var f = new Form { race = lockRace ?? 0 };
        var look = DefLook("m");
        void SyncLook()
        {
            look = KAvatar.Valid(look, f.gender);
            f.face = KAvatar.Pack(look);
            f.hair = look.HairColor;     // kayıtta saç rengi
        }
        SyncLook();
        bool creating = chars.Count == 0;
        // LOOK_FLAG (default 1000) separates packed face values; a face below it marks a character
        // that may edit its look once for free.
        int LOOK_FLAG = KData.GetInt("LOOK_FLAG", 1000);
        int? editing = null;            // görünüm düzenleme modu
        string editMsg = "";
        // A look edit is allowed for a face value below LOOK_FLAG or when the server reports
        // remaining look_edit uses.
        bool CanEditLook(JObject c) => c != null && ((int)c["face"] < LOOK_FLAG || KData.Num(c["look_edit"], 0) > 0);
        // Copies gender, race, class and look from a character into the form and enters edit mode
        // for its id; face and hair are re-derived through SyncLook.
        void LoadLookFrom(JObject c)
        {
            editing = (int)c["id"];
            f.gender = KData.Str(c["gender"], "m");
            f.race = (int)c["race"]; f.cls = (string)c["cls"];
            look = KAvatar.Valid(KAvatar.Look((int)c["race"], f.gender, (int)c["face"], (int)KData.Num(c["hair"], 0)), f.gender);
            SyncLook();
        }
        // A relog that asks for the look editor opens it directly, but only if the character may
        // edit.
        if (rk != null && KData.Bool(relog?["look"]) && CanEditLook(rk)) LoadLookFrom(rk);
        JToken LookData = KData.Game["look"];
        JArray FACES = (JArray)LookData["faces"], HAIRS = (JArray)LookData["hairs"], BEARDS = (JArray)LookData["beards"],
                HairColors = (JArray)LookData["hairColors"], EYES = (JArray)LookData["eyes"], SKINS = (JArray)LookData["skins"];
        JArray KINGDOMS = (JArray)S["KINGDOMS"]; JObject CLASSES = (JObject)S["CLASSES"];
        JArray GROUPS = (JArray)S["CLASS_GROUPS"];
        // Server-side name length limit (default 12), used for both the input cap and the
        // placeholder.
        int NAME_MAX = KData.GetInt("NAME_MAX", 12);

        TextField nameField = null;      // isim kutusu (ekran yeniden çizilince geçersiz olur)
        Label cerr = null;               // hata satırı
        ScrollView crScroll = null;
        float keepScroll = 0;      // yeniden çizimde kaydırma yerinde kalsın
        bool InClass(JToken g) => KData.Strs(g["classes"]).Contains(f.cls);

        // Redraws the whole selection screen from the closure state. The typed name and the
        // panel's scroll offset are saved first, because NewScreen destroys the old fields.
        // changed == "look" is passed on to ShowPreview so look-only changes do not replay the
        // attack animation.
        void Rebuild(string changed = "")
        {
            if (nameField != null) f.name = nameField.value;
            keepScroll = crScroll != null ? crScroll.scrollOffset.y : 0;
            nameField = null; cerr = null; crScroll = null;
            var cur = chars.OfType<JObject>().FirstOrDefault(c => (int)c["id"] == SelectedId);
            // Edit mode is dropped when the selected character is no longer the one being edited.
            if (editing != null && editing != (int?)cur?["id"]) editing = null;
            var s = NewScreen();
            mode = "select";

            VisualElement AddPanel(string title)
            {
                var b = UiKit.Panel(s, "m-cr", title);
                // A new scroll view is made for each rebuild, so the reference saved on the next
                // Rebuild always belongs to the current panel.
                crScroll = new ScrollView(ScrollViewMode.Vertical);   // boyu taşınca kaydırılır
                crScroll.AddToClassList("kscroll");
                crScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                b.Add(crScroll);
                // Kaydırma, içerik ölçüldükten sonra eski yerine alınır.
                float ks = keepScroll; var sv = crScroll;
                // Restored one tick later: before layout the content has no height and the offset
                // would clamp to 0.
                sv.schedule.Execute(() => sv.scrollOffset = new Vector2(0, ks)).StartingIn(1);
                return crScroll.contentContainer;
            }

            // ---- 1) karakterler ----
            var cp = UiKit.Panel(s, "m-cl", "Karakterler");
            if (chars.Count == 0) { VisualElement hint = UiKit.Txt("Henüz karakterin yok.", "note", cp); hint.style.marginTop = 0; }
            foreach (JObject c in chars)
            {
                int CharacterId = (int)c["id"], race = (int)c["race"];
                // A card is highlighted only when it is selected and the create form is not open.
                bool on = CharacterId == SelectedId && !creating;
                var card = UiKit.Div("m-ci", cp);
                card.pickingMode = PickingMode.Position;
                UiKit.Skin(card, on ? "op_sel" : "op");
                if (!on) HoverSkin(card, "op", "op_sel");
                UiKit.Img("icons/classes/" + (string)c["cls"], null, card);
                var cm = UiKit.Div(null, card); cm.pickingMode = PickingMode.Ignore;
                var r1 = UiKit.Div("m-ci-n", cm); r1.pickingMode = PickingMode.Ignore;
                // Indexes KINGDOMS by race value, so race ids must match their position in that
                // array.
                UiKit.Div("m-kd", r1).style.backgroundColor = UiKit.Hex((string)KINGDOMS[race]["color"]);
                UiKit.Txt(Esc(c["name"]), "m-ci-nt", r1, "nunito");
                UiKit.Txt($"{CLASSES[(string)c["cls"]]["name"]} · {KINGDOMS[race]["short"]} · {(KData.Str(c["gender"], "") == "f" ? "Kadın" : "Erkek")}", "m-ci-m", cm);
                var info = UiKit.Div("m-ci-lv", card); info.pickingMode = PickingMode.Ignore;
                UiKit.Txt($"Lv {c["level"]}", "m-ci-lvt", info, "cinzel");
                // A missing or null pvp value is shown as 0 SP.
                UiKit.Txt(UiKit.FormatNumber(c["pvp"] == null || c["pvp"].Type == JTokenType.Null ? 0 : (double)c["pvp"]) + " SP", "m-ci-sp", info);
                JObject Character = c;
                UiKit.Click(card, () =>
                {
                    // Clicking the card that is already selected does nothing, which avoids a
                    // useless rebuild and preview reload.
                    if (SelectedId == CharacterId && !creating) return;
                    KAudio.Instance?.Play("click", .5f);
                    SelectedId = CharacterId; creating = false; Rebuild();
                });
                // A left double click enters the game at once; StartGame's mode check absorbs
                // repeated calls.
                card.RegisterCallback<PointerDownEvent>(ev =>
                {
                    // Çift tık = o karakterle doğrudan gir.
                    if (ev.button != 0 || ev.clickCount != 2) return;
                    StartGame(Character);
                });
            }
            // The "new character" option is shown only while fewer than 3 characters exist.
            if (chars.Count < 3)
            {
                var nb = UiKit.Opt(cp, UiKit.ToUpperTurkish("+ Yeni Karakter"), creating, creating ? null : new System.Action(() => { creating = true; Rebuild(); }), "m-new");
                nb.style.height = 56;
                if (!creating) HoverSkin(nb, "op", "op_sel");
            }

            // ---- 2) düzenleme ya da yaratma paneli ----
            if (editing != null && !creating)
            {
                // The edit panel states either the free one-time edit for old characters or the
                // remaining count.
                var ep = AddPanel("Görünümü Düzenle");
                UiKit.Txt(Esc(cur["name"]) + " · " +
                    ((int)cur["face"] < LOOK_FLAG ? "Eski karakterler bir kez ücretsiz düzenler."
                                                  : $"Kalan hak: {cur["look_edit"]}"),
                    "m-ci-m wrap", ep).style.marginTop = 8;
                Lbl("Görünüm", ep); AddLookPickers(ep);
                cerr = UiKit.Txt(Esc(editMsg), "err", ep);
                var er = UiKit.Div("m-row2", ep);
                UiKit.Btn("Vazgeç", "btn_gh", () => { editing = null; Rebuild(); }, er);
                UiKit.Div("m-gap", er);
                // Saving sends the packed face and hair colour; on success ReloadCharacters
                // refetches the list, and on failure the error is shown in the rebuilt panel.
                UiKit.Btn("Kaydet", "btn", () => StartCoroutine(
                    Api($"/characters/{cur["id"]}/look", new JObject { ["face"] = f.face, ["hair"] = f.hair },
                        ReloadCharacters,
                        (m, _d) => { editMsg = m; Rebuild("look"); })),
                    er).style.flexGrow = 2;
            }
            if (creating)
            {
                var np = AddPanel("Yeni Karakter");
                UiKit.Txt("Karakteri döndürmek için sahnede fareyle sürükle.", "m-ci-m wrap", np).style.marginTop = 6;
                Lbl("Nick", np);
                // The field caps input at NAME_MAX; the 3-character minimum in the placeholder is
                // enforced only by the server.
                nameField = UiKit.Field(np, $"Kendi nickini yaz (3-{NAME_MAX} karakter)", max: NAME_MAX);
                nameField.value = f.name;
                Lbl("Irk", np);
                var og = UiKit.Div("m-og", np);
                // Irk seçimi: hesabın tüm karakterleri aynı ırktan.
                foreach (JObject k in KINGDOMS)
                {
                    int raceId = (int)k["id"];
                    // With a locked race every other kingdom option gets no click action and a
                    // disabled look.
                    bool locked = lockRace != null && raceId != lockRace;
                    var ch = UiKit.Opt(og, null, f.race == raceId, locked ? null : new System.Action(() => { f.race = raceId; Rebuild(); }));
                    UiKit.Div("m-kd", ch).style.backgroundColor = UiKit.Hex((string)k["color"]);
                    UiKit.Txt((string)k["name"], "kop-t", ch, "nunito");
                    if (locked)
                    {
                        ch.AddToClassList("m-op-dis");                 // "seçilemez" görünümü
                        ch.tooltip = "Bu hesap tek ırka bağlı";
                        // Picking stays on for locked options so their tooltip can still appear.
                        ch.pickingMode = PickingMode.Position;
                    }
                }
                if (lockRace != null)
                    UiKit.Txt($"Hesabın {KINGDOMS[lockRace.Value]["name"]} ırkına bağlı; tüm karakterlerin bu ırktan olur.", "m-ci-m wrap", np);
                // The group containing the current class. First throws if no group lists it, so
                // the default "warrior" class must appear in CLASS_GROUPS.
                var curClass = GROUPS.First(InClass);
                Lbl("Sınıf", np);
                og = UiKit.Div("m-og g4", np);
                foreach (JToken g in GROUPS)
                {
                    var Classes = KData.Strs(g["classes"]);
                    var ch = UiKit.Opt(og, null, g == curClass, () =>
                    {
                        // Choosing a group keeps the current class if it belongs to that group and
                        // otherwise switches to the group's first class.
                        if (!Classes.Contains(f.cls)) f.cls = Classes[0];
                        Rebuild();
                    }, "m-op-cls");
                    UiKit.Img("icons/classes/" + Classes[0], null, ch);
                    UiKit.Txt((string)g["name"], "kop-t", ch, "nunito");
                }
                var gr = KData.Strs(curClass["classes"]);
                // The "path" row appears only for groups with more than one class; it shows the
                // class's path text, or its name when there is no path.
                if (gr.Count > 1)
                {
                    Lbl("Yol", np);
                    og = UiKit.Div("m-og", np);
                    foreach (string ClassName in gr)
                    {
                        var ch = UiKit.Opt(og, null, f.cls == ClassName, () => { f.cls = ClassName; Rebuild(); }, "m-op-cls");
                        UiKit.Img("icons/classes/" + ClassName, null, ch);
                        UiKit.Txt(KData.Str(CLASSES[ClassName]["path"], null) ?? (string)CLASSES[ClassName]["name"], "kop-t", ch, "nunito");
                    }
                }
                UiKit.Txt((string)CLASSES[f.cls]["desc"], "m-desc", np, "nunito", 600);
                Lbl("Cinsiyet", np);
                og = UiKit.Div("m-og", np);
                foreach ((string Gender, string t) in new[] { ("m", "Erkek"), ("f", "Kadın") })
                    UiKit.Opt(og, t, f.gender == Gender, () =>
                    {
                        // Switching gender resets the look to that gender's default, since options
                        // valid for one gender may not be for the other.
                        if (f.gender != Gender) { f.gender = Gender; look = DefLook(Gender); SyncLook(); }
                        Rebuild("look");
                    });
                Lbl("Görünüm", np); AddLookPickers(np);
                cerr = UiKit.Txt("", "err", np);
                var er = UiKit.Div("m-row2", np);
                // Rolls every look index at random; a beard appears only for males, with 40% odds.
                // SyncLook then validates the result for the gender.
                UiKit.Btn("Rastgele", "btn_gh", () =>
                {
                    look = new KAvatar.LookSel
                    {
                        face = RandomIndex(FACES.Count), hair = RandomIndex(HAIRS.Count),
                        beard = (f.gender == "m" && Random.value < .4f ? RandomIndex(BEARDS.Count) : 0),
                        HairColor = RandomIndex(HairColors.Count), EyeIndex = RandomIndex(EYES.Count), skin = RandomIndex(SKINS.Count)
                    };
                    SyncLook();
                    Rebuild("look");
                }, er);
                UiKit.Div("m-gap", er);
                UiKit.Btn("Oluştur", "btn", SubmitCreate, er).style.flexGrow = 1.7f;
                // Enter in the name field submits creation.
                OnEnter(nameField, SubmitCreate);
            }

            // ---- 3) en altta eylem çubuğu ----
            UiKit.Txt("Karakteri döndürmek için sahnede sürükle", "m-rot", s).pickingMode = PickingMode.Ignore;
            var bot = UiKit.Div("m-bot", s);
            bot.pickingMode = PickingMode.Ignore;
            // Resetting the server to 0 makes a later SelectScreen go back to the server list.
            UiKit.Btn("Sunucu Seç", "btn_gh", () => { server = 0; ServerScreen(); }, bot);
            if (!creating && cur != null)
                UiKit.Btn("Oyuna Gir", "btn", () => StartGame(cur), bot, "big");
            if (!creating && editing == null && CanEditLook(cur))
                UiKit.Btn(((int)cur["face"] < LOOK_FLAG ? "Görünümü Düzenle (ücretsiz)" : "Görünümü Düzenle"), "btn_gh", () =>
                {
                    editMsg = ""; LoadLookFrom(cur); Rebuild("look");
                }, bot);
            if (creating && chars.Count > 0)
                UiKit.Btn("Vazgeç", "btn_gh", () => { creating = false; Rebuild(); }, bot);              // aktif karaktere dön

            // Create and edit modes preview the form in face mode; otherwise the selected
            // character is shown with its inventory.
            if (creating || editing != null)
                ShowPreview(f.cls, f.race, f.gender, f.face, f.hair, null, true, changed == "look");
            else if (cur != null)
                ShowPreview((string)cur["cls"], (int)cur["race"],
                            KData.Str(cur["gender"], "m"), (int)cur["face"], (int)KData.Num(cur["hair"], 0), GearOf(cur), false, changed == "look");
        }

        // One "‹ name n/N ›" row. The shown name comes from the list entry at the current value,
        // and the arrows step through the allowed options.
        void AddLookPicker(VisualElement p, string Key, string t, JArray list)
        {
            var rr = UiKit.Div("m-lr", p);
            UiKit.Txt(t, "m-lt", rr, "nunito");
            var pick = UiKit.Div("m-pick", rr);
            var lt = UiKit.Txt("‹", "m-ar", pick, "nunito", 900); lt.style.fontSize = 20;
            int v = LookV(look, Key);
            UiKit.Txt($"{(string)list[v]["name"]} <size=11><color=#9c917c>{v + 1}/{list.Count}</color></size>", "m-pv", pick, "nunito").pickingMode = PickingMode.Ignore;
            var rt = UiKit.Txt("›", "m-ar", pick, "nunito", 900); rt.style.fontSize = 20;
            UiKit.Click(lt, () => StepLook(Key, -1)); UiKit.Click(rt, () => StepLook(Key, 1));
        }

        // Steps a face, hair or beard index through an allowed pool. Hair and beard are limited to
        // what the current face lists, and female faces exclude faces marked male. For example
        // with pool [2,5,7], current 7 and d = +1, the position is 2, (2+1+3) % 3 = 0, so the new
        // value is 2.
        void StepLook(string k, int d)
        {
            KAudio.Instance?.Play("click", .4f);
            var arr = k == "face" ? FACES : k == "hair" ? HAIRS : BEARDS;
            // Saç/sakal seçenekleri seçili yüzün izin verdikleriyle sınırlı.
            var fd = FACES[look.face];
            List<int> pool;
            if (k == "hair" && fd["hairs"] is JArray fh) pool = fh.Select(x => (int)x).ToList();
            else if (k == "beard" && fd["beards"] is JArray fb) pool = fb.Select(x => (int)x).ToList();
            else if (k == "face" && f.gender == "f") pool = Enumerable.Range(0, arr.Count).Where(i => !KData.Bool(FACES[i]["male"])).ToList();
            else pool = Enumerable.Range(0, arr.Count).ToList();
            // A value outside the pool gives IndexOf -1, clamped to 0, so stepping then starts
            // from the first pool entry.
            int cur = System.Math.Max(0, pool.IndexOf(LookV(look, k)));
            SetLookV(ref look, k, pool[(cur + d + pool.Count) % pool.Count]);
            SyncLook();
            Rebuild("look");
        }

        // Colour swatches that write the index on click. For any race other than 0 the skin row
        // shows only the fixed monster colour and cannot be changed.
        void AddSwatchPicker(VisualElement p, string t, JArray cols, string key)
        {
            var rr = UiKit.Div("m-lr", p);
            UiKit.Txt(t, "m-lt", rr, "nunito");
            var sws = UiKit.Div("m-sws", rr);
            if (key == "skin" && f.race != 0)
            {
                UiKit.Div("m-sw sel", sws).style.backgroundColor = UiKit.Hex((string)LookData["monsterSkin"]);
                UiKit.Txt("Canavarların teni yeşildir.", "m-ci-m", sws).style.marginLeft = 4;
                return;
            }
            for (int i = 0; i < cols.Count; i++)
            {
                int Index = i;
                var sw = UiKit.Div("m-sw" + (LookV(look, key) == Index ? " sel" : ""), sws);
                sw.style.backgroundColor = UiKit.Hex((string)cols[Index]);
                UiKit.Click(sw, () => { KAudio.Instance?.Play("click", .4f); SetLookV(ref look, key, Index); SyncLook(); Rebuild("look"); });
            }
        }

        void AddLookPickers(VisualElement p)
        {
            AddLookPicker(p, "face", "Yüz", FACES); AddLookPicker(p, "hair", "Saç", HAIRS);
            if (f.gender == "m") AddLookPicker(p, "beard", "Sakal", BEARDS);
            AddSwatchPicker(p, "Saç rengi", HairColors, "hc"); AddSwatchPicker(p, "Göz rengi", EYES, "eye"); AddSwatchPicker(p, "Ten rengi", SKINS, "skin");
        }

        // Refetches the character list after a saved look edit; a failed reload shows its error in
        // the edit panel.
        void ReloadCharacters(JToken _r)
        {
            StartCoroutine(Api($"/characters?server={server}", null, OnCharactersLoaded, OnLookEditError));
        }

        void OnCharactersLoaded(JToken l)
        {
            // Replaces the closure's list, leaves edit mode and redraws with the new data.
            chars = l as JArray ?? new JArray();
            editing = null;
            editMsg = "";
            Rebuild();
        }

        void OnLookEditError(string m, JToken _d)
        {
            editMsg = m;
            Rebuild("look");
        }

        // Falls back to f.name when the field is gone. The server receives the id of the selected
        // server.
        void SubmitCreate()
        {
            string name = (nameField?.value ?? f.name).Trim();
            StartCoroutine(Api("/characters", new JObject
            {
                ["name"] = name, ["cls"] = f.cls, ["race"] = f.race, ["gender"] = f.gender,
                ["face"] = f.face, ["hair"] = f.hair, ["server"] = server
            }, OnCreated, (m, _d) => { if (cerr != null) cerr.text = Esc(m); }));
        }

        // After creating, the list is reloaded; the new character becomes selected, the race lock
        // is taken from the new list, and the name field is cleared.
        void OnCreated(JToken response)
        {
            void OnReloaded(JToken l)
            {
                chars = l as JArray ?? new JArray();
                // The reloaded list's first character locks the race, as when the list opened.
                lockRace = (int?)chars.FirstOrDefault()?["race"];
                SelectedId = (int)response["id"];
                creating = false;
                f.name = "";
                nameField = null;
                Rebuild();
            }
            StartCoroutine(Api($"/characters?server={server}", null, OnReloaded, OnCreateFailed));
        }

        void OnCreateFailed(string m, JToken _d)
        {
            if (cerr != null) cerr.text = Esc(m);
        }

        Rebuild();
    }

    /// <summary>
    /// The mode check makes repeated calls, such as a double click and the button, start the game
    /// only once.
    /// </summary>
    void StartGame(JObject ch, string notice = "")
    {
        if (mode == "game") return;
        // Yükleme ekranının arka planı için sahnenin görüntüsü alınır.
        var cam = G.cam;
        if (cam)
        {
            // Renders the camera once into a temporary render texture, reads it back into shot,
            // then restores the camera target and the active render texture. Without that restore
            // the game camera would keep drawing into the released texture.
            int w = Screen.width, h = Screen.height;
            var rt = RenderTexture.GetTemporary(w, h, 24);
            var prev = cam.targetTexture;
            cam.targetTexture = rt; cam.Render(); cam.targetTexture = prev;
            if (shot) Destroy(shot);
            shot = new Texture2D(w, h, TextureFormat.RGB24, false);
            var act = RenderTexture.active; RenderTexture.active = rt;
            shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            shot.Apply();
            RenderTexture.active = act;
            RenderTexture.ReleaseTemporary(rt);
        }
        // Clearing the preview key forces the next preview to be rebuilt after returning from the
        // game.
        previewKey = null;
        scr?.RemoveFromHierarchy(); scr = null;
        loadCls = (string)ch["cls"];
        // The "shot" value only signals that a screenshot exists; ShowLoading reads Instance.shot
        // itself.
        ShowLoading(cam ? "shot" : null);
        mode = "game";
        // Deactivates the showcase before handing control to the game, so its lights and sky do
        // not mix with the world.
        SetShowcase(false);
        G.StartGame(ch, notice);
    }

    /// <summary>Oyundan seçim ekranına dön / çıkış yap.</summary>
    public void Back(string m, JObject extra, string e)
    {
        // m chooses the target: "quit" exits, "login" clears the token and shows login with
        // message e, "server" shows the server list, and "relog" reopens selection with extra as
        // the relog data; any other value opens selection.
        HideLoading();
        if (m == "quit") { KApp.Quit(); return; }
        // Reactivating the showcase reapplies sky and fog and resets the camera so it snaps into
        // place instead of gliding from its game position.
        SetShowcase(true);
        mode = "select";
        if (m == "login") { Token = null; LoginScreen(e ?? ""); return; }
        if (m == "server") { ServerScreen(); return; }
        SelectScreen(m == "relog" ? extra : null);
    }

    static readonly System.Collections.Generic.Dictionary<string, string> RUNNERS = new System.Collections.Generic.Dictionary<string, string>
    {
        ["warrior"] = "warrior", ["assassin"] = "assassin", ["archer"] = "archer", ["priest"] = "priest", ["curser"] = "priest", ["mage"] = "mage",
    };
    /// <summary>
    /// Maps a class to its running-strip image, with curser using the priest strip. An unknown or
    /// null class picks one of the six values at random.
    /// </summary>
    static string Runner(string cls)
        => cls != null && RUNNERS.TryGetValue(cls, out var r) ? r : RUNNERS.Values.ElementAt(Random.Range(0, 6));
    public static string ServerName = "";

    // ================ YÜKLEME EKRANI ================

    public static bool LoadingOpen => loadEl != null;
    /// <summary>
    /// Stays true while a hidden loading screen is still fading out, unlike LoadingOpen.
    /// </summary>
    public static bool LoadingVisible => loadEl != null || loadFading > 0;

    /// <summary>
    /// Builds the loading overlay and resets progress to 0. An optional background image slowly
    /// zooms from 102% to 112% over 14 seconds, and a glow pulses with a 2.4-second period, updated
    /// every 16 ms.
    /// </summary>
    static VisualElement BuildLoad(Texture bg, string cls)
    {
        var root = UiKit.Div("full m-load", UiKit.Root);
        if (bg)
        {
            var bgEl = UiKit.Div("m-load-bg", root);
            bgEl.style.backgroundImage = new StyleBackground((Texture2D)bg);
            UiKit.Tween(bgEl, 14f, k =>
            {
                float a = Mathf.Lerp(1.02f, 1.12f, UiKit.EaseOut(k));
                bgEl.style.scale = new StyleScale(new Scale(new Vector3(a, a, 1)));
            }, null, 0f);
        }
        UiKit.Div("m-load-shade", root).pickingMode = PickingMode.Ignore;
        var vg = UiKit.Div("full", root);
        vg.pickingMode = PickingMode.Ignore;
        UiKit.Skin(vg, "vignette");
        var lg = UiKit.Glow(root, new Color(1f, .6f, .16f, .55f), "m-load-glow");
        float lt0 = Time.unscaledTime;
        lg.schedule.Execute(() =>
        {
            float a = .5f + .5f * Mathf.Sin((Time.unscaledTime - lt0) / 2.4f * Mathf.PI * 2);
            lg.style.opacity = .45f + .55f * a;
            float sc = .92f + .12f * a;
            lg.style.scale = new StyleScale(new Scale(new Vector3(sc, sc, 1)));
        }).Every(16);
        UiKit.Img("ui/sytato-logo", "m-load-logo", root);
        var box = UiKit.Div("m-load-box", root);
        loadText = UiKit.Txt("Yükleniyor...", "m-load-t", box, "cinzel", 700);
        var bar = UiKit.Bar(box, "bar_gold", "m-runbar", out loadFill, out Label _);
        loadRun = UiKit.Div("m-runner", bar);
        loadRun.pickingMode = PickingMode.Ignore;
        loadStrip = UiKit.Div("m-runner-s", loadRun);
        loadStrip.pickingMode = PickingMode.Ignore;
        // The runner image is a horizontal strip of frames; TickLoad moves it to animate the run
        // cycle.
        loadStrip.style.backgroundImage = new StyleBackground(UiKit.Icon("ui/run/" + Runner(cls)));
        var tip = UiKit.Div("m-tip", box);
        UiKit.Img("kui2/skin/bulb", null, tip);
        UiKit.Txt(TIPS[Random.Range(0, TIPS.Length)], "m-tip-t", tip);
        // Brought to front so the overlay covers any screen built before it.
        root.BringToFront();
        loadP = loadShown = 0;
        UiKit.SetBar(loadFill, 0);
        loadRun.style.left = Length.Percent(0);
        return root;
    }

    /// <summary>
    /// Replaces any open loading screen and starts at 5% with the connecting text.
    /// </summary>
    public static void ShowLoading(string bg = null)
    {
        loadEl?.RemoveFromHierarchy();
        loadEl = BuildLoad(bg != null && Instance && Instance.shot ? Instance.shot : null, loadCls);
        SetLoading(.05f, "Sunucuya bağlanılıyor...");
    }

    /// <summary>
    /// Ignored while no loading screen exists. Progress is clamped to 0..1 and only stored here;
    /// TickLoad animates the bar toward it.
    /// </summary>
    public static void SetLoading(float p, string text = null)
    {
        if (loadEl == null) return;
        loadP = Mathf.Clamp01(p);
        if (text != null) loadText.text = text;
    }

    /// <summary>
    /// Runs every frame from Update. The shown value moves toward the target at 1.6 per second, so
    /// 0 to .85 takes about .53 s.
    /// </summary>
    void TickLoad()
    {
        if (loadEl == null || loadFill == null) return;
        loadShown = Mathf.MoveTowards(loadShown, loadP, Time.unscaledDeltaTime * 1.6f);
        UiKit.SetBar(loadFill, loadShown);
        loadRun.style.left = Length.Percent(loadShown * 100);
        // Plays 12 frames every .62 seconds; each frame shifts the strip 84 pixels left, so frame
        // 3 puts it at -252.
        int frame = (int)(Time.unscaledTime / .62f * 12) % 12;
        loadStrip.style.left = -frame * 84;
    }

    /// <summary>
    /// loadEl is cleared at once so new loading calls do not touch the fading element; the fade
    /// runs as a coroutine on Instance.
    /// </summary>
    public static void HideLoading()
    {
        if (loadEl == null) return;
        var el = loadEl;
        loadEl = null;
        if (Instance)
        {
            loadFading++;
            Instance.StartCoroutine(HideCo(el));
            return;
        }
        el.RemoveFromHierarchy();
    }

    /// <summary>
    /// Fills the bar, holds .15 s in real time, fades out over .6 s, then removes the element and
    /// lowers the fade counter, never below zero.
    /// </summary>
    static IEnumerator HideCo(VisualElement el)
    {
        UiKit.SetBar(loadFill, 1);
        loadRun.style.left = Length.Percent(100);
        yield return new WaitForSecondsRealtime(.15f);
        for (float t = 0; t < .6f; t += Time.unscaledDeltaTime)
        {
            el.style.opacity = 1 - t / .6f;
            yield return null;
        }
        el.RemoveFromHierarchy();
        loadFading = Mathf.Max(0, loadFading - 1);
    }

    /// <summary>Önizlemede sınıfa göre oynatılan saldırı animasyonu.</summary>
    static readonly Dictionary<string, string> PREVIEW_ANIM = new Dictionary<string, string>
    {
        ["warrior"] = "2H_Melee_Attack_Slice", ["assassin"] = "Dualwield_Melee_Attack_Slice",
        ["priest"] = "Spellcast_Long", ["curser"] = "Spellcast_Shoot", ["mage"] = "Spellcast_Shoot",
    };

    /// <summary>
    /// One entry is chosen at random for each loading screen.
    /// </summary>
    static readonly string[] TIPS = {
        "İksirler 2,5 saniyede bir içilebilir; can ve mana iksiri aynı bekleme süresini paylaşır.",
        "+5 ve üzerine basarken başarısızlık eşyayı yakar. Koruma Tılsımı yanmayı önler.",
        "Köprülerde balık tutabilirsin; yemin bitene kadar oltayı kendiliğinden atarsın.",
        "M tuşu büyük haritayı açar; haritaya tıklayınca oraya yürürsün.",
        "H tuşu Wiki'yi açar: canavarlar, eşyalar, meslekler, görevler.",
        "Premium üyelikle petini çağır; düşen sandıkları senin yerine toplar.",
        "Balta, kazma, çapa ve olta yükseltilmez; aşınınca demircide tamir ettir.",
        "Kızıl Ova'da diğer ırkla savaş, Savaş Puanı kazan.",
        "Klan kurmak için seviye 10 ve 10.000 Gümüş gerekir."
    };

    // ================ SAHNE DÜNYASI ================
    string mode = "boot";
    /// <summary>
    /// Created only when the procedural skybox shader is found; ApplyEnv skips the skybox when it
    /// is null.
    /// </summary>
    Material skyMat;
    GameObject show;
    Transform heroRoot;
    KAvatar hero;
    KActor heroActor;
    Transform heroWeapon;
    /// <summary>
    /// Rest rotation of the weapon bone; LateUpdate adds its sway on top of it.
    /// </summary>
    Quaternion heroWeaponBase;
    /// <summary>
    /// When true the hero holds a fixed idle frame and its actor is not updated.
    /// </summary>
    bool heroFrozen;
    /// <summary>
    /// Extra rotation in radians added by dragging; HeroPose resets it to 0.
    /// </summary>
    float heroYaw;
    /// <summary>
    /// Identifies the avatar currently shown in the preview; null means the default hero.
    /// </summary>
    string previewKey;
    /// <summary>
    /// Set by ShowPreview in face mode; LateUpdate then moves the camera close to the head.
    /// </summary>
    bool faceCam;
    GameObject dragon;
    KActor dragonActor;
    Light sun;
    float showT;
    Vector3 camLook;
    bool camInit;
    /// <summary>
    /// Mouse x at the last drag step; null while no drag has started off the UI.
    /// </summary>
    float? dragX;
    readonly List<Light> fires = new List<Light>();
    /// <summary>
    /// Each scene ember keeps its x and z offsets, rise speed per second and sway phase. The tuple
    /// is copied on read, so changes must be written back to the list.
    /// </summary>
    readonly List<(Transform t, float x, float z, float rise, float ph)> embers = new List<(Transform t, float x, float z, float rise, float ph)>();

    // Sahne koordinatlarından Unity'ye: x ekseni ters.
    static Vector3 P(float x, float y, float z) { return new Vector3(-x, y, z); }
    /// <summary>
    /// Rotation around the vertical axis by r radians, negated to match the mirrored x axis of P.
    /// </summary>
    static Quaternion Y(float r) { return Quaternion.Euler(0, -r * Mathf.Rad2Deg, 0); }

    /// <summary>
    /// Places a model prefab under the showcase root. sy gives a separate vertical scale when
    /// positive, otherwise s is used on all axes. Returns null when models are not loaded or the
    /// name is unknown, so callers must check.
    /// </summary>
    GameObject Put(string name, float x, float y, float z, float s, float r = 0, float sy = -1)
    {
        var pre = G.models ? G.models.Get(name) : null;
        if (!pre) return null;
        var g = Object.Instantiate(pre, show.transform);
        g.transform.localPosition = P(x, y, z);
        g.transform.localRotation = Y(r);
        g.transform.localScale = new Vector3(s, sy > 0 ? sy : s, s);
        KFlag.Apply(g, name);
        return g;
    }

    /// <summary>
    /// Builds the whole showcase once: ground mesh, rocks, grass, pillars with candle lights,
    /// flags, buildings, mountains, trees, a flying dragon, floating embers, the sun and the sky.
    /// It then places the default hero and applies the environment.
    /// </summary>
    void BuildShowcase()
    {
        // Menü sahnesi: 120x120 hücreli zemin + yüklü modeller.
        show = new GameObject("Vitrin");
        // Ground height: flat inside radius 14, then sinking .08 per unit down to -9, plus a ±1.2
        // ripple. At radius 100 the drop is -min(9, 86*.08) = -6.88.
        float H(float cx, float cy) { float rr = Mathf.Sqrt(cx * cx + cy * cy);
            return (rr < 14 ? 0 : -Mathf.Min(9f, (rr - 14) * .08f)) + Mathf.Sin(cx * .07f) * Mathf.Cos(cy * .05f) * 1.2f; }
        // Two grass tones and a rock tone for the flat-shaded ground.
        var GrassLight = KData.Hex("#4f6a30"); var GrassDark = KData.Hex("#3a4c24"); var rock = KData.Hex("#6a5a4a");
        // Üçgen başına düz renk; köşe sayısı 16 bit indeks sınırını aştığı için UInt32 indeks.
        var verts = new List<Vector3>();
        var cols = new List<Color>();
        var idx = new List<int>();
        // Colour at a triangle's centre: the grass tones blend along a sine pattern, and within 10
        // units of the centre the result is half rock.
        Color Cl(float dx, float dy)
        {
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            var c = Color.Lerp(GrassLight, GrassDark, .5f + .5f * Mathf.Sin(dx * .13f + dy * .09f));
            return d < 10 ? Color.Lerp(c, rock, .5f) : c;
        }
        // 120 by 120 cells over 500 units, about 4.17 per cell. Each triangle gets three vertices
        // of its own, so 120*120*2*3 = 86,400 vertices, which exceeds the 65,535 limit of 16-bit
        // indices.
        for (int j = 0; j < 120; j++) for (int i = 0; i < 120; i++)
        {
            float x1 = -250 + 500f * i / 120, x2 = -250 + 500f * (i + 1) / 120;
            float y1 = -250 + 500f * j / 120, y2 = -250 + 500f * (j + 1) / 120;
            var c = new Vector2[] { new Vector2(x1, y1), new Vector2(x2, y1), new Vector2(x1, y2), new Vector2(x2, y2) };
            foreach (var tri in new[] { new[] { 0, 2, 1 }, new[] { 1, 2, 3 } })
            {
                float mx = 0, my = 0;
                foreach (var k in tri) { mx += c[k].x / 3; my += c[k].y / 3; }
                var col = Cl(mx, my);
                foreach (var k in tri)
                { idx.Add(verts.Count); verts.Add(P(c[k].x, H(c[k].x, c[k].y), c[k].y)); cols.Add(col); }
            }
        }
        // x ekseni çevrildiği için sarma yönü tersine çevrilir.
        for (int n = 0; n < idx.Count; n += 3)
        {
            // Swapping the second and third index of each triangle restores the front faces after
            // the x mirror.
            int tmp = idx[n + 1];
            idx[n + 1] = idx[n + 2];
            idx[n + 2] = tmp;
        }
        var m = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.SetVertices(verts); m.SetColors(cols); m.SetTriangles(idx, 0);
        m.RecalculateNormals(); m.RecalculateBounds();
        var ch = new GameObject("zemin");
        ch.transform.SetParent(show.transform, false);
        ch.AddComponent<MeshFilter>().sharedMesh = m;
        // Uses the game's ground shader when there is one, otherwise looks up the vertex colour
        // shader by name; glossiness is zeroed only if the shader has that property.
        var mat = new Material(G.groundShader ? G.groundShader : Shader.Find("Sytato/VertexColor"));
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0);
        ch.AddComponent<MeshRenderer>().sharedMaterial = mat;
        // Sunak kayaları.
        Put("n_Rock_3_A", 0, -.4f, 0, 4.2f, .4f, 2.2f);
        // Five smaller rocks around the altar, each given as x, z, scale and rotation.
        foreach (var t in new (float, float, float, float)[] {
            (-4.5f, 2f, 3f, 1f), (4.2f, 1.5f, 2.6f, 2f), (-6f, -3f, 4f, .3f), (6.5f, -4f, 3.5f, 2.6f), (2f, 5f, 2f, 1.4f)
        }) Put("n_Rock_3_B", t.Item1, -.2f, t.Item2, t.Item3, t.Item4);
        // 70 çim öbeği sunağın önünde.
        for (int k = 0; k < 70; k++)
        {
            // Grass clumps spiral outward at radii 4..19. z is forced negative and pushed one unit
            // back, so every clump sits on one side of the altar. For k = 3: a = 7.2, r = 4 + (21
            // % 16) = 9.
            float a = k * 2.4f; float r = 4 + (k * 7 % 16);
            Put("n_Grass_2_A", Mathf.Cos(a) * r, -.1f, -Mathf.Abs(Mathf.Sin(a) * r) - 1f, 2f, a, -1f);
        }
        // Sütunlar, mumlar ve titreyen ışıklar.
        foreach (var t in new[] {
            (-4.2f, .8f), (4.6f, -1.2f)
        })
        {
            float tx = t.Item1, tz = t.Item2;
            // The pillar is scaled down vertically to .147 after placement, which Put's uniform
            // scale cannot express.
            var pill = Put("pillar", tx, 0, tz, .35f); if (pill) pill.transform.localScale = new Vector3(.35f, .147f, .35f);
            Put("candle_triple", tx, 1.75f, tz, 1.5f);
            var lg = new GameObject("ates");
            var el = lg.AddComponent<Light>();
            // The light is parented without keeping world position, so the local position below is
            // relative to the showcase root.
            el.transform.SetParent(show.transform, false);
            el.transform.localPosition = P(tx, 2.6f, tz);
            el.type = LightType.Point; el.color = KData.HexI(0xff7a30); el.range = 16; el.intensity = 2.4f;
            fires.Add(el);
            // The glow sprite is added only if the effects system exists.
            if (Effects.Instance) Effects.Instance.GlowSprite(KData.HexI(0xff8a40), 2.4f, show.transform, true).transform.localPosition = P(tx, 2.3f, tz);
        }
        foreach (var t in new[] { (-7.5f, -5f, 9f), (8.5f, -7f, 9f) })
            Put("flag_blue", t.Item1, -.4f, t.Item2, t.Item3, .3f);
        Put("building_castle_blue", -34, -9, -95, 13, .6f);
        Put("building_tower_A_blue", -58, -9, -88, 10, .3f);
        Put("building_tower_A_blue", -12, -9, -90, 10, -.4f);
        // Uzakta dağlar ve ağaç sırası.
        var mtns = new[] { "mountain_A_grass_trees", "mountain_B_grass_trees", "mountain_C_grass" };
        // 18 mountains cycle through three models, placed 32 units apart from x = -260, with depth
        // and size varying by index.
        for (int k = 0; k < 18; k++) Put(mtns[k % 3], -260 + k * 32, -16, -260 - (k % 3) * 20, 22 + (k % 4) * 4, k);
        for (int k = 0; k < 50; k++)
            Put("n_Tree_4_A", -90 + k * 3.8f + Mathf.Sin(k) * 2, -7, -55 - (k % 5) * 5, 2.2f, k);
        // Arkada uçan ejder.
        var dr = S["MOBS"]["dragon"];
        // The dragon is added only when the mob table has an entry; MobModel receives its height
        // and flight values, with defaults 9 and 0.
        if (dr != null)
        {
            dragon = new GameObject("ejder");
            dragon.transform.SetParent(show.transform, false);
            var dm = G.MobModel(dragon.transform, dr, KData.Num(dr["h"], 9), KData.Num(dr["fly"], 0));
            if (dm) dm.transform.localScale *= 1.4f;
            dragonActor = new KActor(dm);
            dragonActor.idle = KData.Str(dr["a"]?["idle"], "Idle");
            dragonActor.SetBase(dragonActor.idle, 1);
        }
        // Yükselen küller.
        if (Effects.Instance)
            for (int k = 0; k < 160; k++)
            {
                // 160 embers start at random heights 0..10, with x spread over ±8, z over ±5 and
                // rise speeds of .6..1.8 per second.
                var em = Effects.Instance.GlowSprite(KData.HexI(0xffa050), .22f, show.transform, true);
                embers.Add((em.transform, (Random.value - .5f) * 16, (Random.value - .5f) * 10,
                            .6f + Random.value * 1.2f, Random.value * 6f));
                em.transform.localPosition = P(0, Random.value * 10, 0);
            }
        // Güneş ve gökyüzü.
        var gs = new GameObject("gunes");
        sun = gs.AddComponent<Light>();
        sun.transform.SetParent(show.transform, false);
        sun.type = LightType.Directional; sun.color = KData.HexI(0xffa868);
        sun.intensity = 1.6f; sun.shadows = LightShadows.Soft;
        // a1 and a2 act as polar and azimuth angles for the sun direction, which is then stretched
        // and mirrored into scene space.
        float a1 = 1.5009831f, a2 = 3.4906585f;
        var sun3 = new Vector3(Mathf.Sin(a1) * Mathf.Sin(a2), Mathf.Cos(a1), Mathf.Sin(a1) * Mathf.Cos(a2));
        var dir = P(sun3.x * 60, 22, sun3.z * 60);
        // The light points along the negated direction, so it shines from the sun's position
        // toward the scene.
        sun.transform.rotation = Quaternion.LookRotation(-dir.normalized);
        var SKY = Shader.Find("Skybox/Procedural");
        if (SKY) { skyMat = new Material(SKY);
            skyMat.SetFloat("_SunSize", .05f); skyMat.SetFloat("_AtmosphereThickness", 1.6f);
            skyMat.SetColor("_SkyTint", KData.Hex("#c88a6a")); skyMat.SetColor("_GroundColor", KData.Hex("#4a3024"));
            skyMat.SetFloat("_Exposure", 1.15f); }
        SetHero(DefaultHero(), true);
        ApplyEnv();
    }

    /// <summary>
    /// Puts the menu's sky, sun, linear fog (45..260) and three-colour ambient light into the
    /// global render settings and sets the camera to clear with the skybox. It runs again on every
    /// return from the game.
    /// </summary>
    void ApplyEnv()
    {
        if (skyMat) RenderSettings.skybox = skyMat;
        RenderSettings.sun = sun;
        RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = KData.Hex("#8a5a44");
        RenderSettings.fogStartDistance = 45; RenderSettings.fogEndDistance = 260;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = KData.Hex("#ffd8b8") * .75f;
        RenderSettings.ambientEquatorColor = KData.Hex("#a07860") * .6f;
        RenderSettings.ambientGroundColor = KData.Hex("#2a1c14") * .75f;
        DynamicGI.UpdateEnvironment();
        var cam = G.cam;
        if (cam) { cam.clearFlags = CameraClearFlags.Skybox; cam.farClipPlane = 2000; }
    }

    /// <summary>
    /// Showing the scene again also reapplies its environment and asks the camera to snap to its
    /// menu position.
    /// </summary>
    void SetShowcase(bool on)
    {
        if (show) show.SetActive(on);
        if (on) { ApplyEnv(); camInit = false; }
    }

    KAvatar DefaultHero()
    {
        // Menüdeki temsilci karakter: donanımlı savaşçı.
        var a = KAvatar.Create(null, 0, "m", 1, 1);
        if (a) a.SetGear("warrior_weapon_4", "warrior_armor_4", "warrior_helmet_4", 8, 7, 7);
        return a;
    }

    /// <summary>
    /// Replaces the displayed avatar and destroys the previous one. A null avatar leaves the scene
    /// empty. The idle clip comes from the weapon kind's animation table and falls back to "Idle"
    /// when the model lacks it.
    /// </summary>
    void SetHero(KAvatar a, bool frozen)
    {
        if (heroRoot) Destroy(heroRoot.gameObject);
        hero = a; heroWeapon = null; heroActor = null; heroRoot = null;
        if (!a) return;
        heroRoot = a.transform;
        heroRoot.SetParent(show.transform, false);
        heroRoot.localPosition = P(0, 1.55f, 0);
        heroRoot.localRotation = Y(.55f + heroYaw);
        heroActor = new KActor(a.model);
        string wk = a.weaponKind != null && KAvatar.ANIMS.ContainsKey(a.weaponKind) ? a.weaponKind : "unarmed";
        heroActor.idle = heroActor.Has(KAvatar.ANIMS[wk].Item1) ? KAvatar.ANIMS[wk].Item1 : "Idle";
        heroFrozen = frozen;
        if (frozen && heroActor.anim)
        {
            // Donuk poz: bekleme animasyonu sabit bir karede durur, silah elle sallanır (LateUpdate).
            string ni = heroActor.Clip(heroActor.idle);
            // Plays the idle clip, then freezes it at .35 s with speed 0, so the pose holds
            // without animation updates.
            if (ni != null) { var st = heroActor.anim[ni]; heroActor.anim.Play(ni); st.time = .35f; st.speed = 0; }
            heroWeapon = a.Bone("handslot.r");
            if (heroWeapon) heroWeaponBase = heroWeapon.localRotation;
        }
        else heroActor.SetBase(heroActor.idle, 1);
    }

    void HeroPose()
    {
        // Also turns off the face camera, even when the hero is left unchanged.
        faceCam = false;
        // Already showing the frozen default hero, so no new avatar is built.
        if (previewKey == null && heroFrozen && hero) return;
        previewKey = null; heroYaw = 0;
        SetHero(DefaultHero(), true);
    }

    /// <summary>
    /// Gear lines shared between classes: curser uses priest items, and assassin and archer use
    /// rogue items for every slot except the weapon.
    /// </summary>
    static string LineOf(string cls, string slot)
    {
        if (cls == "curser") return "priest";
        if ((cls == "assassin" || cls == "archer") && slot != "weapon") return "rogue";
        return cls;
    }

    /// <summary>
    /// For example ItemId("curser", "weapon", 1) gives "priest_weapon_1", and ItemId("archer",
    /// "armor", 1, true) gives "q_rogue_armor_1".
    /// </summary>
    static string ItemId(string cls, string slot, int tier, bool quest = false)
        => (quest ? "q_" : "") + LineOf(cls, slot) + "_" + slot + "_" + tier;

    /// <summary>
    /// Shows a character in the scene. The key string joins every parameter, with gear as JSON
    /// text, so an unchanged call only updates the face camera flag and returns without rebuilding
    /// the avatar.
    /// </summary>
    void ShowPreview(string cls, int race, string gender, int face, int hair, JObject gear, bool faceMode, bool lookOnly)
    {
        string Id(string slot) => KData.Str(gear?[slot]?["id"], "");
        int Pl(string slot) => (int)KData.Num(gear?[slot]?["plus"], 0);
        string key = cls + "|" + race + "|" + gender + "|" + face + "|" + hair + "|" + gear + "|" + faceMode;
        faceCam = faceMode;
        if (previewKey == key) return;
        previewKey = key;
        var a = KAvatar.Create(null, race, gender, face, hair);
        if (!a) return;
        // Gear entries use the slot's item id and plus level, and a missing slot gives "" and 0.
        if (gear != null) a.SetGear(Id("weapon"), Id("armor"), Id("helmet"), Pl("weapon"), Pl("armor"), Pl("helmet"));
        else                // donanım yoksa sınıfın 1. kademe eşyaları
            a.SetGear(faceMode ? "" : ItemId(cls, "weapon", 1), ItemId(cls, "armor", 1), "", 0, 0, 0);
        var _lk = KAvatar.Look(race, gender, face, hair);
        Debug.Log($"[Sytato] önizleme görünüm: yüz {_lk.face} saç {_lk.hair} sakal {_lk.beard} renk {_lk.HairColor} · kafa parçası {a.HeadParts}");
        SetHero(a, false);
        // Sınıfa uygun saldırı animasyonu; yoksa modelin ilk saldırısı.
        string anim = PREVIEW_ANIM.TryGetValue(cls, out var alt) ? alt : (heroActor.atk.Length > 0 ? heroActor.atk[0] : null);
        // The attack plays only on a full preview; look-only changes and face mode leave the
        // avatar in its idle loop.
        if (anim != null && !lookOnly && !faceMode) heroActor.Play(anim);
    }

    /// <summary>
    /// TickLoad runs even in game mode so loading screens shown over the world keep animating. The
    /// scene animation below stops in game mode or when the showcase is inactive.
    /// </summary>
    void Update()
    {
        TickLoad();
        if (mode == "game" || !show || !show.activeSelf) return;
        float dt = Time.deltaTime;
        showT += dt;
        // Ejder uzakta daire çiziyor.
        if (dragon)
        {
            // The dragon circles on a 45 by 20 ellipse with a period of 2π/.07, about 90 seconds,
            // bobbing 3 units up and down.
            float a = showT * .07f;
            dragon.transform.localPosition = P(30 + Mathf.Sin(a) * 45, 30 + Mathf.Sin(showT * .5f) * 3, -120 + Mathf.Cos(a) * 20);
            dragon.transform.localRotation = Y(a + Mathf.PI / 2);
            dragonActor?.Update();
        }
        if (heroActor != null && !heroFrozen) heroActor.Update();
        for (int i = 0; i < fires.Count; i++)
            fires[i].intensity = 2.4f * (.8f + .2f * Mathf.Sin(showT * 11 + i * 2) + .1f * Mathf.Sin(showT * 23 + i));
        for (int i = 0; i < embers.Count; i++)
        {
            var e = embers[i];
            float y = e.t.localPosition.y + e.rise * dt;
            // An ember above height 11 restarts at 0 with a new x; the changed tuple is stored
            // back because the list holds copies.
            if (y > 11) { y = 0; e.x = (Random.value - .5f) * 16; embers[i] = e; }
            e.t.localPosition = P(e.x + Mathf.Sin(showT * 1.4f + e.ph) * .5f, y, e.z);
        }
        // Seçim ekranında sahnede sürükleyerek karakteri döndür.
        var ms = UnityEngine.InputSystem.Mouse.current;
        // Drag rotation works only on the selection screen. It starts only when the press is not
        // over the UI, so clicks on panels never turn the hero.
        if (mode == "select" && ms != null && heroRoot)
        {
            var mp = ms.position.ReadValue();
            if (ms.leftButton.wasPressedThisFrame && !UiKit.OverUI()) dragX = mp.x;
            if (ms.leftButton.isPressed && dragX.HasValue)
            {
                // .011 radians per pixel: a 100-pixel drag turns the hero about 1.1 rad, roughly
                // 63 degrees.
                heroYaw += (mp.x - dragX.Value) * .011f;
                dragX = mp.x;
                heroRoot.localRotation = Y(.55f + heroYaw);
            }
            if (!ms.leftButton.isPressed) dragX = null;
        }
    }

    /// <summary>
    /// Runs after animation has posed the bones, so the weapon sway and the camera follow the
    /// current frame.
    /// </summary>
    void LateUpdate()
    {
        if (mode == "game" || !show || !show.activeSelf) return;
        // Donuk pozda silah hafifçe sallanır.
        if (heroFrozen && heroWeapon)
            heroWeapon.localRotation = heroWeaponBase * Quaternion.Euler(
                Mathf.Sin(showT * 1.25f) * .16f * Mathf.Rad2Deg, 0,
                -Mathf.Sin(showT * .8f + .6f) * .05f * Mathf.Rad2Deg);
        // The camera is positioned only while the showcase is active.
        var cam = G.cam;
        if (!cam) return;
        // k falls from 1 to 0 over the first 4 seconds of showT. Its smoothstep s lifts the camera
        // 6 up and 26 back: at showT = 2, k = .5 and s = .5, so the offset is 3 and 13.
        float k = Mathf.Max(0, 1 - showT / 4f);
        float s = k * k * (3 - 2 * k);       // açılışta kamera yukarıdan ve uzaktan iner
        bool sel = mode == "select";
        // The selection screen frames the hero from the front; other modes, such as login, view it
        // from the side.
        var pos = sel ? P(.2f, 2.8f, 5.6f) : P(2.2f, 2.7f, 4.8f);
        var look = sel ? P(0, 2.6f, 0) : P(1.55f, 2.75f, 0);
        // Görünüm düzenlemede kamera yüze yaklaşır.
        var headIt = (sel && faceCam && hero) ? hero.Bone("head") : null;
        // In face mode the camera aims just below the head bone and sits 2.6 units in front of it.
        if (headIt)
        {
            look = headIt.position + P(.35f, -.25f, 0);
            pos = headIt.position + P(.5f, .1f, 2.6f);
        }
        // A slow sine drift keeps the framing slightly moving.
        pos = pos + P(Mathf.Sin(showT * .25f) * .25f, Mathf.Sin(showT * .31f) * .12f, 0);
        pos = pos + new Vector3(0, s * 6f, s * 26f);
        // After a reset the camera jumps to the target once, so it does not glide from its
        // previous position.
        if (!camInit) { cam.transform.position = pos; camLook = look; camInit = true; }
        // During the intro the camera follows the scripted path exactly; afterwards position and
        // aim ease toward their targets, covering about 1-e^(-3dt) of the distance each frame.
        cam.transform.position = k > 0
            ? pos
            : Vector3.Lerp(cam.transform.position, pos, 1 - Mathf.Exp(-Time.deltaTime * 3f));
        camLook = Vector3.Lerp(camLook, look, 1 - Mathf.Exp(-Time.deltaTime * 3f));
        cam.transform.LookAt(camLook);
    }
}
