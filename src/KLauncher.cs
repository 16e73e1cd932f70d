/*
 * Builds and drives a desktop launcher screen in UI Toolkit. Open switches to the launcher window,
 * waits for UiKit.Root, hides the other UI document and calls Load. Load rebuilds the whole tree
 * from scratch, both on opening and on every language change, and ends with Check. Check runs
 * KApp.RunUpdate, whose progress and result callbacks fill the bar, the info rows and the news
 * list. The root field marks the live tree so that callbacks from a replaced tree do nothing, and
 * retryT holds the single pending retry, which Load, Check and Play cancel.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

/// <summary>Desktop launcher UI.
/// News rows parse the site's "K: text" format with matching colored category tags.</summary>
public class KLauncher : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it points at the most recently woken launcher.
    /// </summary>
    public static KLauncher Instance;
    string LANG;
    /// <summary>
    /// Turkish UI strings mapped to English. T returns its argument unchanged unless LANG is "en"
    /// and the key exists, so Turkish is both the source text and the fallback.
    /// </summary>
    static readonly Dictionary<string, string> EN = new Dictionary<string, string>
    {
        {"SYTATO — BAŞLATICI", "SYTATO — LAUNCHER"}, {"Haberler", "News"},
        {"Sürüm", "Version"}, {"Durum", "Status"}, {"Sunucu", "Server"}, {"Kontrol", "Checking"},
        {"Yönetim Paneli", "Admin Panel"},
        {"Hazırlanıyor...", "Preparing..."}, {"OYNA", "PLAY"}, {"Oyun açılıyor...", "Starting the game..."},
        {"Haber yok.", "No news."},
        {"Güncelleme sunucusuna bağlanılıyor...", "Connecting to the update server..."},
        {"Bağlantı yok", "No connection"}, {"Hata", "Error"}, {"Çevrimdışı", "Offline"},
        {"Güncellendi", "Updated"}, {"Güncel", "Up to date"},
        {"Ulaşılamıyor", "Unreachable"}, {"Yerel", "Local"}, {"Bağlı", "Connected"},
        {"Tekrar Dene", "Try Again"}
    };
    string T(string s) { return LANG == "en" && EN.TryGetValue(s, out string e) ? e : s; }
    /// <summary>
    /// Copied from the last update result; while true, clicking the play button reruns Check
    /// instead of launching.
    /// </summary>
    bool blocked;
    Coroutine retryT;
    /// <summary>
    /// The button's original label, captured once the button exists, so it can be restored after it
    /// has read "Try Again".
    /// </summary>
    string PLAY_TEXT;
    public System.Action onPlay;
    /// <summary>
    /// Maps lowercase category words in either language to a short code. Every code here is a key
    /// of CAT_COL, and NewsRow uses "sys" for unknown words, so the color lookup there always finds
    /// a value.
    /// </summary>
    static readonly Dictionary<string, string> CAT = new Dictionary<string, string>
    {
        {"new", "new"}, {"balance", "bal"}, {"fix", "fix"}, {"economy", "eco"}, {"security", "sec"},
        {"change", "chg"}, {"map", "map"}, {"quest", "quest"}, {"party", "party"},
        {"yeni", "new"}, {"denge", "bal"}, {"düzeltme", "fix"}, {"ekonomi", "eco"}, {"güvenlik", "sec"},
        {"değişiklik", "chg"}, {"harita", "map"}, {"görev", "quest"}, {"parti", "party"},
        {"arayüz", "ui"}, {"site", "site"}
    };
    static readonly Dictionary<string, string> CAT_COL = new Dictionary<string, string>
    {
        {"new", "#3f9b4f"}, {"bal", "#3a6fb0"}, {"fix", "#b0563a"}, {"eco", "#b08a2a"}, {"sec", "#8a3ab0"},
        {"chg", "#5a6a80"}, {"map", "#2f8a8a"}, {"quest", "#a0702a"}, {"party", "#a03a6a"}, {"ui", "#4a5ab0"}, {"site", "#606060"},
        {"sys", "#4a4f5c"}
    };

    /// <summary>
    /// news holds the scroll view's content container rather than the ScrollView itself; pick is
    /// the language modal.
    /// </summary>
    VisualElement root, news, fill, pick;
    Label status, ver, state, srv, playT;
    VisualElement play;

    void Awake() { Instance = this; }

    public void Open()
    {
        KApp.OpenLauncherWindow();
        StartCoroutine(OpenCo());
    }

    IEnumerator OpenCo()
    {
        // Wait for the UI root to exist.
        while (UiKit.Root == null) yield return null;
        // Hides the other document's root so that only the launcher tree is visible.
        if (UiRoot.Instance && UiRoot.Instance.doc) UiRoot.Instance.doc.rootVisualElement.style.display = DisplayStyle.None;
        // Reference size for the launcher layout; Play switches it to 1600x900 for the game.
        UiKit.SetRef(940, 560);
        Load();
    }

    // ============================================================ load
    void Load()
    {
        // A retry scheduled for the old tree is dropped, because this rebuild ends in a fresh
        // Check anyway.
        if (retryT != null) { StopCoroutine(retryT); retryT = null; }
        LANG = KApp.Lang;
        // Detaching the old tree and assigning a new root also makes callbacks from any earlier
        // Check see root != rootNow and return.
        root?.RemoveFromHierarchy();
        root = UiKit.Div("full l-root", UiKit.Root);

        // Background layers ignore picking so that clicks reach the elements above them.
        var bg = UiKit.Div("full", root); bg.pickingMode = PickingMode.Ignore; UiKit.Skin(bg, "panel_gold");
        var vig = UiKit.Div("full", root); vig.pickingMode = PickingMode.Ignore; UiKit.Skin(vig, "vignette");

        // top bar
        var bar = UiKit.Div("l-bar", root);
        bar.pickingMode = PickingMode.Position;
        UiKit.Skin(bar, "header");
        UiKit.Txt(T("SYTATO — BAŞLATICI"), "l-bar-t", bar, "cinzel", 700);
        UiKit.Div("sp", bar).style.flexGrow = 1;
        foreach (string ll in new[] { "tr", "en" })
        {
            var lg = UiKit.Div("l-lg" + (ll == LANG ? " on" : ""), bar);
            UiKit.Img("kimg/desktop/flag-" + ll, null, lg);
            // Clicking the language already active does nothing; any other choice stores it and
            // rebuilds the screen in that language.
            UiKit.Click(lg, () => { if (ll != LANG) { KAudio.Instance?.Play("click", 0.5f, 1f, 40); KApp.SetLang(ll); Load(); } });
        }
        UiKit.Div("l-lgsep", bar);
        var wb = UiKit.Div("l-wb", bar); UiKit.Txt("–", "l-wb-t", wb, "nunito", 900);
        UiKit.Click(wb, () => KWin.Minimize());
        var wx = UiKit.Div("l-wb l-wx", bar); UiKit.Txt("×", "l-wb-t", wx, "nunito", 900);
        UiKit.Click(wx, () => KApp.QuitLauncher());
        // Starts a window drag only when the left button lands on the bar itself, so presses on
        // the flags or window buttons don't drag.
        bar.RegisterCallback<PointerDownEvent>(ev => { if (ev.button == 0 && ev.target == bar) KWin.Drag(); });

        // middle
        var mid = UiKit.Div("l-body", root);
        mid.pickingMode = PickingMode.Ignore;

        var side = UiKit.Div("l-side", mid);
        UiKit.Img("kimg/desktop/logo-yazili", "l-logo", side);
        var info = UiKit.Panel(side, "l-info", null, null, "panel_plain");
        // The key is translated here, but the value is not, so callers pass already translated
        // values, as the Durum row does with T("Kontrol").
        Label AddInfoRow(string k, string v)
        {
            var r = UiKit.Div("l-row", info);
            UiKit.Txt(T(k), "l-k", r, "nunito", 700);
            return UiKit.Txt(v, "l-v", r, "nunito", 900);
        }
        ver = AddInfoRow("Sürüm", KApp.LocalVersion());
        state = AddInfoRow("Durum", T("Kontrol"));
        srv = AddInfoRow("Sunucu", "-");
        var links = UiKit.Div("l-links", side);
        LinkBtn(links, "soc_discord", "Discord", () => KApp.OpenDiscord());
        LinkBtn(links, "soc_instagram", "Instagram", () => KApp.OpenInstagram());
        // The admin button appears only when KApp.Packaged is false.
        if (!KApp.Packaged)
            UiKit.Btn(T("Yönetim Paneli"), "btn_gh", () => KApp.OpenAdmin(), side, "sm l-admin");

        var np = UiKit.Panel(mid, "l-news", T("Haberler"), null, "panel");
        var news = new ScrollView(ScrollViewMode.Vertical);
        news.AddToClassList("kscroll");
        news.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        news.style.flexGrow = 1;
        np.Add(news);
        // The local ScrollView shadows the field, hence this.news.
        this.news = news.contentContainer;

        // bottom
        var bottom = UiKit.Div("l-bottom", root);
        var prog = UiKit.Div("l-prog", bottom);
        status = UiKit.Txt(T("Hazırlanıyor..."), "l-status", prog, "nunito", 800);
        UiKit.Bar(prog, "bar_gold", "l-track", out fill, out Label barText);
        barText.text = "";
        UiKit.SetBar(fill, 0);
        play = UiKit.Btn(T("OYNA"), "btn", () =>
        {
            // While blocked, the button acts as a retry. Otherwise it disables itself, and Play
            // runs only when KApp.playBlocked is false; if it is true, the button stays disabled
            // with the "starting" status.
            if (blocked) { Check(); return; }
            play.SetEnabled(false);
            status.text = T("Oyun açılıyor...");
            if (!KApp.playBlocked) Play();
        }, bottom, "big l-play");
        playT = play.Q<Label>();
        PLAY_TEXT = playT.text;

        // Shown until a language has been chosen. Its labels are bilingual and bypass T, and each
        // option stores its language and rebuilds, which rebuilds the modal too until langChosen
        // turns true.
        if (!KApp.langChosen)
        {
            pick = UiKit.Div("m-modal", root);
            var pb = UiKit.Panel(pick, "l-pick", "Dil · Language", null, "panel");
            UiKit.Txt("Oyun dilini seç · Choose the game language", "muted center l-pick-p", pb, "nunito", 700);
            var opt = UiKit.Div("row l-pick-row", pb);
            foreach (var (ll, label, sub) in new[] { ("tr", "Türkçe", "Turkish"), ("en", "English", "İngilizce") })
            {
                var o = UiKit.Div("l-pk", opt);
                UiKit.Skin(o, ll == LANG ? "op_sel" : "op");
                UiKit.Img("kimg/desktop/flag-" + ll, "l-pk-f", o);
                UiKit.Txt(label, "l-pk-t", o, "nunito", 900);
                UiKit.Txt(sub, "l-pk-s", o, "nunito", 700);
                UiKit.Click(o, () => { KAudio.Instance?.Play("click", 0.5f, 1f, 40); KApp.SetLang(ll); Load(); });
            }
        }
        Check();
    }

    static void LinkBtn(VisualElement links, string icon, string text, System.Action fn)
    {
        var b = UiKit.Div("m-sb l-sb", links);
        UiKit.Skin(b, "ib");
        UiKit.Img("kui2/skin/" + icon, null, b);
        UiKit.Txt(text, "m-sb-t", b, "nunito", 800).pickingMode = PickingMode.Ignore;
        UiKit.Click(b, () => { KAudio.Instance?.Play("click", 0.5f, 1f, 40); fn(); });
    }

    void Play()
    {
        if (retryT != null) { StopCoroutine(retryT); retryT = null; }
        // Nulling root makes any RunUpdate callbacks still in flight ignore themselves.
        root?.RemoveFromHierarchy(); root = null;
        UiKit.SetRef(1600, 900);
        KApp.OpenGameWindow();
        onPlay?.Invoke();
    }

    // ------------------------------------------------------------ news
    void ShowNews(JToken list)
    {
        news.Clear();
        // A null or non-array value yields an empty list, and entries that are not objects are
        // dropped.
        var arr = (list as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        // In English, only items with an "en" object are kept, each cloned with the en fields laid
        // over it: {title:"A", date:"d", en:{title:"B"}} becomes title "B" with date "d" kept.
        if (LANG == "en")
            arr = arr.Where(n => n["en"] is JObject)
                .Select(n => { var o = (JObject)n.DeepClone(); foreach (var p in (JObject)n["en"]) o[p.Key] = p.Value; return o; })
                .ToList();
        foreach (var n in arr.Take(6))
        {
            var card = UiKit.Div("l-card", news);
            // Only the first image is used, and its placeholder element is filled in
            // asynchronously by Cover.
            if (n["img"] is JArray img && img.Count > 0) StartCoroutine(Cover(UiKit.Div("l-cov", card), "https://game-site.example" + (string)img[0]));
            var head = UiKit.Div("l-card-h", card);
            UiKit.Txt(UiKit.EscapeAngleBrackets((string)n["title"]), "l-card-t", head, "nunito", 900);
            UiKit.Txt(UiKit.EscapeAngleBrackets((string)n["date"]), "l-card-d", head, "nunito", 700);
            if (n["items"] is JArray items && items.Count > 0)
            {
                // At most four rows per card; with 7 items, four rows are shown plus "+3 more".
                foreach (var t in items.Take(4)) NewsRow(card, (string)t);
                if (items.Count > 4) UiKit.Txt(LANG == "en" ? $"+{items.Count - 4} more" : $"+{items.Count - 4} madde daha", "l-more", card, "nunito", 700);
            }
            else UiKit.Txt(UiKit.EscapeAngleBrackets((string)n["text"]), "l-li-t", card, "nunito", 700);
        }
        // Counts items after the language filter, so English mode with no "en" items shows "No
        // news."
        if (arr.Count == 0) UiKit.Txt(T("Haber yok."), "muted", news, "nunito", 700);
    }

    void NewsRow(VisualElement c, string t)
    {
        var p = UiKit.Div("l-li", c);
        // A prefix of 2–18 characters with no colon, then a colon, optional spaces and a non-empty
        // rest. "Fix: crash" splits into "Fix" and "crash"; "A: x" fails and the whole string
        // becomes a plain row. Singleline lets the rest span newlines.
        var m = Regex.Match(t ?? "", @"^([^:]{2,18}):\s*(.+)$", RegexOptions.Singleline);
        if (m.Success)
        {
            // Turkish casing lowers "İ" to "i", so capitalized Turkish words such as "GÜVENLİK"
            // find their key.
            string key = m.Groups[1].Value.ToLower(new System.Globalization.CultureInfo("tr-TR"));
            string cat = CAT.TryGetValue(key, out var c2) ? c2 : "sys";
            // The tag keeps the prefix as written and takes only its color from the category.
            UiKit.Txt(UiKit.EscapeAngleBrackets(m.Groups[1].Value), "l-nc", p, "nunito", 900).style.backgroundColor = UiKit.Hex(CAT_COL[cat]);
            t = m.Groups[2].Value;
        }
        UiKit.Txt(UiKit.EscapeAngleBrackets(t), "l-li-t", p, "nunito", 700);
    }

    IEnumerator Cover(VisualElement el, string url)
    {
        using var u = UnityWebRequestTexture.GetTexture(url);
        yield return u.SendWebRequest();
        // On failure, or when the element has left its panel because the tree was rebuilt, the
        // placeholder is removed instead of shown.
        if (u.result != UnityWebRequest.Result.Success || el.panel == null) { el.RemoveFromHierarchy(); yield break; }
        var tex = DownloadHandlerTexture.GetContent(u);
        el.style.backgroundImage = new StyleBackground(tex);
        // Height follows the image's aspect at width 420, capped at 140: 800x200 gives 105,
        // 800x400 gives 210 and is capped to 140. Max(1, width) guards against division by zero.
        el.style.height = Mathf.Min(140f, 420f * tex.height / Mathf.Max(1, tex.width));
    }

    // ------------------------------------------------------------ update check
    void Check()
    {
        if (retryT != null) { StopCoroutine(retryT); retryT = null; }
        // Captures the tree this check belongs to; both callbacks compare against it.
        var rootNow = root;
        play.SetEnabled(false);
        UiKit.SetBar(fill, 0);
        status.text = T("Güncelleme sunucusuna bağlanılıyor...");
        StartCoroutine(KApp.RunUpdate((text, pct) =>
        {
            if (root != rootNow) return;                      // left the launcher / new window
            status.text = text;
            UiKit.SetBar(fill, pct / 100f);
        }, r =>
        {
            if (root != rootNow) return;
            blocked = r.blocked;
            UiKit.SetBar(fill, blocked ? 0 : 1);
            status.text = r.text;
            ver.text = r.version;
            // Status priority: blocked, then error, then offline, then updated > 0, else up to
            // date. The color is red for blocked or error, yellow for offline and green otherwise.
            state.text = T(blocked ? "Bağlantı yok" : r.error ? "Hata" : r.offline ? "Çevrimdışı" : r.updated > 0 ? "Güncellendi" : "Güncel");
            state.style.color = UiKit.Hex(blocked || r.error ? "#ff8a7a" : r.offline ? "#ffd84a" : "#7cf07a");
            srv.text = T(blocked ? "Ulaşılamıyor" : r.offline || r.error ? "Yerel" : "Bağlı");
            if (r.news != null) ShowNews(r.news);
            playT.text = blocked ? UiKit.ToUpperTurkish(T("Tekrar Dene")) : PLAY_TEXT;
            // When the result asks for a relaunch, the button stays disabled.
            if (!r.relaunch) play.SetEnabled(true);
            if (blocked) retryT = StartCoroutine(Retry());
        }));
    }

    IEnumerator Retry()
    {
        yield return new WaitForSeconds(20f);
        // Cleared before Check so that Check's cancel step doesn't stop this coroutine while it
        // runs.
        retryT = null;
        Check();
    }
}
