/*
 * Draws short-lived HUD pieces: a notice banner that fades in and out, private whisper windows,
 * the bottom strip of minimized whisper tabs that blink on new messages, and a capped stack of
 * toasts. Whisper windows live in the whispers dictionary, keyed by a lowercased name, and the
 * windows, their tabs and the lazily built whBar share that state. Whisper takes a server message,
 * opens or reuses a window through OpenWhisper, and appends a line to it. Toast adds entries to
 * toastEls, and Toasts fades and expires them each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    // «DUYURU» — oyun üstünde, tıklanmaz (picking Ignore → aşağıya geçer).
    private void NoticeBar(string m)
    {
        // Only one notice shows at a time, because the previous banner is detached before noticeEl
        // points to the new one.
        noticeEl?.RemoveFromHierarchy();
        var b = GetWebElementRect("nb");
        var el = noticeEl = UiKit.Div(null, root);
        el.pickingMode = PickingMode.Ignore;          // tıklanamaz; yürüyüş engellenmez
        el.style.position = Position.Absolute;
        el.style.top = b.y;
        el.style.left = Length.Percent(50);
        el.style.maxWidth = 720;
        el.style.paddingLeft = el.style.paddingRight = 42;
        el.style.paddingTop = 26; el.style.paddingBottom = 28;
        el.style.alignItems = Align.Center;
        WSkin(el, "nb", 16, 0);
        var h = WTxt(".notice-bar b", el, "DUYURU", TextAnchor.MiddleCenter);
        h.style.position = Position.Relative; h.style.marginBottom = 4;
        var sp = WTxt(".notice-bar span", el, EscapeText(m), TextAnchor.MiddleCenter);
        sp.style.position = Position.Relative; sp.style.whiteSpace = WhiteSpace.Normal;
        UiKit.Appear(el, 0, -12, 0.97f);
        UiKit.Tween(el, 0.35f, v => el.style.opacity = v, null, 0f);          // yavaşça belirsin
        // After 10000 ms (10 s) the banner fades out over 0.55 s with opacity 1 - v, then removes
        // itself from the hierarchy.
        el.schedule.Execute(() => UiKit.Tween(el, 0.55f, v => el.style.opacity = 1 - v,
            () => el.RemoveFromHierarchy())).StartingIn(10000L);
    }

    /// <summary>
    /// Lowercases with Turkish rules, so 'I' becomes 'ı' and 'İ' becomes 'i'; for example " ALİ "
    /// and "ali" give the same key "ali". Null gives "", so the same player always maps to one
    /// window whatever the case.
    /// </summary>
    private static string WhKey(string n) => (n ?? "").Trim().ToLower(new CultureInfo("tr-TR"));

    /// <summary>Pencereyi aç (varsa öne getir). Alttaki HUD'dan #isim de buraya gelir.</summary>
    public void OpenWhisper(string name, bool focus = false)
    {
        name = (name ?? "").Trim();
        // Blank names are ignored, and so is any call made before root exists.
        if (name.Length == 0 || root == null) return;
        var key = WhKey(name);
        // aynı isimle tekrar yazılınca yine aynı pencere
        if (!whispers.TryGetValue(key, out var w))
        {
            var r = GetWebRect(".wh-win", 0);
            // k cycles 0..3 with the current window count, so the third window (Count 2) opens
            // 56px right and down and the fifth lines up with the first again.
            int k = whispers.Count % 4;   // üst üste tam binmesinler — her pencere 28px kayık açılır
            w = new ChatWindow { key = key, name = name };
            var el = UiKit.Div(null, winLayer);
            el.pickingMode = PickingMode.Position;
            w.Element = el;
            // The child rects from GetWebRect share r's coordinate space, so subtracting r.x and
            // r.y turns them into offsets inside the window.
            Abs(el, r.x + k * 28, r.y + k * 28, r.width, r.height); WSkin(el, "wh", 20, 0);
            // başlık: ad solda, küçült/kapat sağda
            var hr = GetWebRect(".wh-h", 0);
            var hdr = UiKit.Div(null, el);
            Abs(hdr, hr.x - r.x, hr.y - r.y, hr.width, hr.height); WSkin(hdr, "wh_h", 0, 0);
            w.nameL = WTxtAt(".wh-n", el, r, "✉ " + EscapeText(name), TextAnchor.MiddleLeft, 0);

            var mr = GetWebRect(".wh-min", 0);
            var mb = UiKit.Div(null, el); Abs(mb, mr.x - r.x, mr.y - r.y, mr.width, mr.height);
            WHover(mb, "wh_min", "wh_min_h", 0);
            mb.tooltip = "Küçült";

            var xr = GetWebRect(".wh-x", 0);
            var xb = UiKit.Div(null, el); Abs(xb, xr.x - r.x, xr.y - r.y, xr.width, xr.height);
            WHover(xb, "wh_x", "wh_x_h", 0);
            xb.tooltip = "Kapat";

            // mesaj kutusu — pencere içinde
            var lr = GetWebRect(".wh-log", 0);
            WImg9("wh_log", el, lr.x - r.x, lr.y - r.y, lr.width, lr.height, 3);
            w.log = LogView(el, lr.x - r.x, lr.y - r.y, lr.width, lr.height, 8, 6);
            // input kutusu
            var ir = GetWebRect(".wh-win input", 0);
            WImg9("wh_in", el, ir.x - r.x, ir.y - r.y, ir.width, ir.height, 3);
            w.Placeholder = WTxt(".wh-win input", el, "Fısılda... (Enter)", TextAnchor.MiddleLeft);
            Abs(w.Placeholder, ir.x - r.x + 9, ir.y - r.y, ir.width - 18, ir.height);
            w.Placeholder.style.color = UiKit.Hex("#7d6a4b");
            w.input = UiKit.Field(null, null, false, 120, "w-in");
            el.Add(w.input);
            // Field her zaman absolute konumlanır.
            Abs(w.input, ir.x - r.x + 2, ir.y - r.y, ir.width - 4, ir.height);
            WStyle(w.input, ".wh-win input");
            UiKit.Skin(w.input, null);
            var captured = w;
            // The placeholder shows only while the field is empty.
            w.input.RegisterValueChangedCallback(e => UiKit.Show(captured.Placeholder, string.IsNullOrEmpty(e.newValue)));
            // Registered with TrickleDown so it runs before the field's own key handling, and
            // StopPropagation keeps Enter and Escape from reaching other handlers.
            w.input.RegisterCallback<KeyDownEvent>(ev =>
            {
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    string t = (w.input.value ?? "").Trim();
                    // Whitespace-only text is not sent, but the field is still cleared.
                    if (t.Length > 0) Game.Send("wh", new object[] { "to", captured.name, "m", t });
                    w.input.value = ""; ev.StopPropagation();
                }
                else if (ev.keyCode == KeyCode.Escape)
                {
                    // Escape drops focus and minimizes the window to its tab.
                    w.input.Blur(); WhMin(captured); ev.StopPropagation();
                }
            }, TrickleDown.TrickleDown);

            UiKit.Click(mb, () => WhMin(captured));
            UiKit.Click(xb, () =>
            {
                // Closing removes the window, its tab and the dictionary entry, so the next
                // OpenWhisper for that name builds a fresh window with an empty log.
                captured.Element.RemoveFromHierarchy();
                captured.tab?.RemoveFromHierarchy();
                whispers.Remove(captured.key);
            });
            // Any press inside the window raises it, even when a child element handles the press.
            el.RegisterCallback<PointerDownEvent>(_ => WhFront(captured), TrickleDown.TrickleDown);
            // başlık şeridinden sürükle
            hdr.RegisterCallback<PointerDownEvent>(ev =>
            {
                if (ev.button != 0) return;
                // The start pointer position and the window's resolved left/top are stored, and
                // every move applies the pointer delta to them.
                Vector2 s0 = ev.position, p0 = new Vector2(captured.Element.resolvedStyle.left, captured.Element.resolvedStyle.top);
                // Capture keeps move and up events coming to the header even when the pointer
                // leaves it.
                hdr.CapturePointer(ev.pointerId);
                EventCallback<PointerMoveEvent> mv = null; EventCallback<PointerUpEvent> up = null;
                // The clamp keeps the window's top-left on screen; with ScreenWidth 1600, left
                // stays within 0..1480.
                mv = e2 => { var d = (Vector2)e2.position - s0; captured.Element.style.left = Mathf.Clamp(p0.x + d.x, 0, UiKit.ScreenWidth - 120); captured.Element.style.top = Mathf.Clamp(p0.y + d.y, 0, UiKit.ScreenHeight - 40); };
                // Release frees the capture and unregisters both handlers, so each drag installs a
                // fresh pair; mv and up start as null so the lambdas can refer to themselves.
                up = e2 => { hdr.ReleasePointer(e2.pointerId); hdr.UnregisterCallback(mv); hdr.UnregisterCallback(up); };
                hdr.RegisterCallback(mv); hdr.RegisterCallback(up);
            });

            whispers[key] = w;
            UiKit.Appear(el, 0.18f, 0.97f, 0f);
            WhFront(w);
        }
        // Only a call with focus set shows an existing or new window; Whisper calls without it, so
        // incoming messages never steal focus. Focus is deferred through the scheduler.
        if (focus)
        {
            WhShow(w);
            w.input.schedule.Execute(() => w.input.Focus());
        }
    }

    private void WhFront(ChatWindow w) { w.Element.BringToFront(); }

    private void WhShow(ChatWindow w)
    {
        UiKit.Show(w.Element, true);
        // Restoring hides the tab and drops "blink", which stops BlinkTab's loop.
        if (w.tab != null) { UiKit.Show(w.tab, false); w.tab.RemoveFromClassList("blink"); }
        WhFront(w);
        ToBottom(w.log);
    }

    /// <summary>Adına göre pencereyi küçültür.</summary>
    public void WhMinName(string n) { if (whispers.TryGetValue(WhKey(n), out var w)) WhMin(w); }

    /// <summary>Küçült: pencere gizlenir, alttaki şeritte sekmesi kalır (tıklanınca pencereyi açar).</summary>
    private void WhMin(ChatWindow w)
    {
        UiKit.Show(w.Element, false);
        // The tab strip is built on the first minimize and shared by every tab. Its bottom offset
        // is 900 - wb.y, so wb.y 860 gives bottom 40.
        if (whBar == null)
        {
            whBar = UiKit.Div("h-whbar", root);
            var wb = GetWebRect(".wh-bar", 0);
            whBar.style.position = Position.Absolute;
            whBar.style.left = wb.x;
            whBar.style.bottom = 900 - wb.y;
            whBar.style.flexDirection = FlexDirection.Row;
            whBar.style.flexWrap = Wrap.Wrap;
            whBar.style.maxWidth = 350;
        }
        // Each window builds its tab once and reuses it on later minimizes.
        if (w.tab == null)
        {
            var t = UiKit.Div("h-whtab", whBar);
            t.pickingMode = PickingMode.Position;
            w.tab = t;
            WHover(t, "wh_tab", "wh_tab_h", 4);
            // yanıp sönme için sekmenin arkasına yayılan kap; başta saydam.
            var tp = GetWebPadding("wh_tab_new");
            var tTex = LoadWebTexture("wh_tab_new");
            var glow = new VisualElement { name = "glow", pickingMode = PickingMode.Ignore };
            glow.style.position = Position.Absolute;
            glow.style.left = -tp.x; glow.style.top = -tp.y;
            glow.style.right = -tp.z; glow.style.bottom = -tp.w;
            if (tTex) glow.style.backgroundImage = new StyleBackground(tTex);
            // The slice is (padding + 4) * 2 drawn at scale 0.5; padding 6 gives a slice of 20,
            // shown as 10.
            glow.style.unitySliceLeft = Mathf.RoundToInt((tp.x + 4) * 2);
            glow.style.unitySliceTop = Mathf.RoundToInt((tp.y + 4) * 2);
            glow.style.unitySliceRight = Mathf.RoundToInt((tp.z + 4) * 2);
            glow.style.unitySliceBottom = Mathf.RoundToInt((tp.w + 4) * 2);
            glow.style.unitySliceScale = 0.5f;
            glow.style.opacity = 0;
            // The glow goes right after the tab's skin (its first child; none when the skin art is
            // missing), so the label added after it is drawn on top.
            t.hierarchy.Insert(Mathf.Min(1, t.hierarchy.childCount), glow);
            var lb = WTxt(".wh-tab", t, "✉ " + EscapeText(w.name), TextAnchor.MiddleCenter); lb.style.position = Position.Relative;
            // sekme yüksekliği görselden
            var tr = GetWebElementRect("wh_tab"); t.style.height = tr.height;
            t.style.paddingLeft = t.style.paddingRight = 11; t.style.marginRight = 4; t.style.marginBottom = 4;
            t.style.justifyContent = Justify.Center;            // isim dikey ortalı
            t.RegisterCallback<PointerEnterEvent>(_ => lb.style.color = UiKit.Hex("#fff3d0"));
            t.RegisterCallback<PointerLeaveEvent>(_ => lb.style.color = StyleKeyword.Null);
            var captured = w;
            UiKit.Click(t, () => { WhShow(captured); captured.input.Focus(); });
        }
        // Minimizing always shows the tab without the blink state.
        UiKit.Show(w.tab, true);
        w.tab.RemoveFromClassList("blink");
    }

    /// <summary>Sunucudan gelen fısıltı (gelen kutusu) veya kendi yazdığın gönderimin onayı.</summary>
    public void Whisper(JObject m)
    {
        // The other party's name comes from "from" on incoming messages, "to" on send
        // confirmations and "n" as a fallback; with none present the message is dropped.
        string with = KData.Str(m["from"], null) ?? KData.Str(m["to"], null) ?? KData.Str(m["n"], "");
        if (string.IsNullOrEmpty(with)) return;
        OpenWhisper(with);                      // gönderim onayında da pencere açılsın
        if (!whispers.TryGetValue(WhKey(with), out var w)) return;   // eşleşen pencere yoksa
        var err = KData.Str(m["err"], null);
        // Only a successful message adopts the server's spelling for the title; the key is
        // unchanged because WhKey lowercases.
        if (err == null && w.name != with) { w.name = with; w.nameL.text = "✉ " + EscapeText(with); }   // büyük-küçük farkı
        string line; Color col;
        if (err != null)
        {
            // "nouser" gives the not-found line, and any other err value is treated as the player
            // being offline.
            line = err == "nouser" ? "Oyuncu bulunamadı: \"" + EscapeText(with) + "\" adında bir karakter yok."
                                   : EscapeText(with) + " çevrimdışı. Mesaj iletilmedi.";
            // Errors also raise a toast and go to the system chat through Sys.
            col = UiKit.Hex("#ff8a7a"); Toast(err == "nouser" ? "Oyuncu bulunamadı." : with + " çevrimdışı.", "#ff8a7a"); Sys(line);
        }
        else
        {
            // saat, mesajın başında küçük yazıyla
            bool incoming = m["from"] != null;
            string now = DateTime.Now.ToString("HH:mm");
            // The result is a rich-text row such as a small grey "14:05" followed by a bold "Ali:"
            // and the escaped text.
            line = "<size=10.6><color=#b9a582>" + now + "</color></size> "
                   + "<b>" + EscapeText(incoming ? with : Game.myName) + ":</b> " + EscapeText(KData.Str(m["m"], ""));
            col = UiKit.Hex(incoming ? "#f3dc9f" : "#ecebe6");
        }
        var row = WTxt(".wh-log .wh-in", w.log.contentContainer, line, TextAnchor.UpperLeft);
        row.style.whiteSpace = WhiteSpace.Normal;           // ellipsis'siz
        row.style.color = col; row.style.marginTop = row.style.marginBottom = 2;
        while (w.log.contentContainer.childCount > 100) w.log.contentContainer.RemoveAt(0);
        ToBottom(w.log);
        if (m["from"] != null)                  // gelen — küçükse sekmede yanıp sönsün
        {
            // The tab blinks only while the window's inline display is None and a tab exists; the
            // sound plays for every incoming message, even when the window is open.
            if (w.Element.style.display == DisplayStyle.None && w.tab != null) BlinkTab(w.tab);
            KAudio.Instance?.Play("whisper", 1f, 1f, 40f);          // gelen fısıltı sesi (kendi yazdığında değil)
        }
    }

    // Küçük sekmeye mesaj gelince arkasındaki kap (.glow) yanıp söner; blink class'ı kalkınca durur.
    private static void BlinkTab(VisualElement t)
    {
        // A tab that is already blinking gets no second scheduler.
        if (t.ClassListContains("blink")) return;
        t.AddToClassList("blink");
        VisualElement glow = null;
        foreach (var c in t.hierarchy.Children())
            if (c.name == "glow") glow = c;
        // Without a child named "glow" the class is still added, but nothing animates.
        if (glow == null) return;
        float t0 = Time.unscaledTime;
        IVisualElementScheduledItem it = null;
        it = t.schedule.Execute(() =>
        {
            // Once "blink" is removed, the next tick hides the glow and pauses the item, which
            // runs every 16 ms.
            if (!t.ClassListContains("blink")) { glow.style.opacity = 0; it.Pause(); return; }
            // PingPong over time / 0.8 rises for 0.8 s and falls for 0.8 s; smoothstep maps u 0.25
            // to about 0.156 and 0.5 to 0.5.
            float u = Mathf.PingPong((Time.unscaledTime - t0) / 0.8f, 1);
            glow.style.opacity = u * u * (3 - 2 * u);           // ease-in-out, sönme keskin bitmesin diye
        }).Every(16);
    }

    // ----- TOAST -----
    public void Toast(string m, string col = null)
    {
        // With KWebHud on, the toast goes to the web HUD unless SytatoGame.inMsg is set, and never
        // to toastBox.
        if (KWebHud.On) { if (!SytatoGame.inMsg) KWebHud.Toast(m, col); return; }
        if (toastBox == null) return;
        var l = IgnorePickingLabel(UiKit.Txt(m, "h-toast", toastBox, "nunito", 700)); l.style.color = KData.Hex(col ?? "#f6dc9c");
        UiKit.Appear(l, 0.3f, 0.9f, -10);
        toastEls.Add((l, Time.time));
        // At most four toasts stay, and the oldest is removed first.
        while (toastEls.Count > 4) { toastEls[0].Item1.RemoveFromHierarchy(); toastEls.RemoveAt(0); }
    }
    private void Toasts()
    {
        // Iterating backwards lets RemoveAt run without skipping entries.
        for (int i = toastEls.Count - 1; i >= 0; i--)
        {
            float a = Time.time - toastEls[i].Item2;
            // Toasts live 2.5 s of Time.time. Opacity (2.5 - a) * 3 stays at 1 until about 2.17 s,
            // and a of 2.4 gives 0.3.
            if (a > 2.5f) { toastEls[i].Item1.RemoveFromHierarchy(); toastEls.RemoveAt(i); }
            else toastEls[i].Item1.style.opacity = Mathf.Clamp01((2.5f - a) * 3);
        }
    }
}
