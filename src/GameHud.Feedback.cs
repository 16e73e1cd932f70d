/*
 * Builds the feedback window, where the player picks a category, writes up to 1000 characters and
 * can attach one image from a screen capture or a PNG/JPEG file. The image is downscaled and
 * JPEG-encoded into fbImg and feedbackTexture, and the window is rebuilt in place through
 * OpenFeedback(true) whenever that state or fbBusy changes, keeping the typed text. FbSend uploads
 * the image first and then sends the message through Game.Send; FbSent clears the image and closes
 * the window. The file also builds the emote grid and the shared window frame: Win replaces any
 * window with the same key, builds it with WebPanel, restores or centres its position and records
 * it in wins, while Drag moves it by its title and saves the position in winPos.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GameHud : MonoBehaviour
{
    /// <summary>
    /// With redraw true and an existing "fb" entry, the window's content is cleared and rebuilt
    /// inside the same frame; otherwise Win opens a new window, which first closes any previous
    /// "fb" window.
    /// </summary>
    void OpenFeedback(bool redraw = false)
    {
        VisualElement r, txt;
        TextField tf = null;
        if (redraw && wins.TryGetValue("fb", out r))
        {
            // The field is fetched before Clear detaches it and is re-added further down with its
            // value intact; if it is not found, a new empty field is created instead.
            tf = r.Q<TextField>("fb-text");            // yazıyı koru
            r.Clear();
        }
        else
            r = Win("fb", 380, UiKit.ScreenWidth / 2f - 190, 110, "Geri Bildirim");
        Mar(WNote(r, "Bir hata mı buldun, bir fikrin mi var? Yaz, ekibimiz okuyacak. Bulunduğun konum da otomatik eklenir."), 0, 0, 6, 0);
        CreateLabel(r, "Konu");
        // Each property of FEEDBACK_CATS becomes a (key, display text) pair; a missing or
        // non-object entry gives an empty option list instead of throwing.
        var cat = Enumerable.Select(((StaticData["FEEDBACK_CATS"] as JObject) ?? new JObject()).Properties(),
            p => (p.Name, KData.Str(p.Value, ""))).ToArray();
        // The selection is written straight into feedbackCategory, so it survives redraws and is
        // the value FbSend sends.
        var sel = WSelect(r, cat, feedbackCategory, v => feedbackCategory = v);
        sel.style.width = StyleKeyword.Auto;                        // alan dolsun
        sel.style.alignSelf = Align.Stretch;
        sel.style.height = 37; sel.style.paddingLeft = 12;
        sel.Q<Label>().style.fontSize = 14.868f;
        CreateLabel(r, "Mesajın").style.marginTop = 14;
        // The 1000 limit passed here is the same figure the character counter below shows.
        txt = tf ?? UiKit.Field(null, "Ne oldu? Nerede, ne yaparken? Ne olmasını beklerdin?", false, 1000);
        txt.name = "fb-text";
        ((TextField)txt).multiline = true;
        txt.style.height = 150;
        txt.style.marginLeft = txt.style.marginRight = txt.style.marginTop = txt.style.marginBottom = 0;
        txt.style.whiteSpace = WhiteSpace.Normal;
        txt.AddToClassList("fb-text");
        var te = txt.Q(null, "unity-text-field__input");            // metin üstten, dolgusuyla
        if (te != null)
        {
            te.style.alignItems = Align.FlexStart;
            te.style.justifyContent = Justify.FlexStart;
            te.style.whiteSpace = WhiteSpace.Normal;          // satır satır akar
            Pad(te, 10, 12, 10, 12);
            te.style.fontSize = 14.868f;
            te.Query<TextElement>().ForEach(t => { t.style.unityTextAlign = TextAnchor.UpperLeft; t.style.whiteSpace = WhiteSpace.Normal; });
            te.style.unityTextAlign = TextAnchor.UpperLeft;   // placeholder da üstte başlar
        }
        r.Add(txt);
        var imgLab = CreateLabel(r, "Resim");
        imgLab.text = "RESİM <color=#b9a582><size=100%>(isteğe bağlı)</size></color>";
        imgLab.enableRichText = true;
        imgLab.style.marginTop = 14;
        // Whether fbImg is set decides the layout: an empty dashed drop area with capture and file
        // buttons, or a preview card with a remove button.
        if (fbImg == null)
        {
            // kesik çerçeveli alan
            var drop = UiKit.Div(null, r);
            drop.pickingMode = PickingMode.Ignore;
            Pad(drop, 10, 10, 8, 10);
            drop.style.marginBottom = 4;
            drop.style.backgroundColor = Rgba(0, 0, 0, .25f);
            // The frame is drawn larger than contentRect by the added 20 and 18, so it also covers
            // the padding around the content.
            drop.generateVisualContent += mgc => DashRect(mgc, drop.contentRect.size + new Vector2(20, 18), Rgba(217, 181, 106, .5f), 8);
            var br = Row(drop, Justify.Center);
            br.style.marginBottom = 6;
            // The capture runs as a coroutine because FbShot has to wait until the frame has
            // finished rendering.
            WBtn(br, "Oyun Görüntüsü Ekle", () => StartCoroutine(FbShot()), true, true).style.marginRight = 8;
            WBtn(br, "Dosyadan Seç", FbFile, true, true);
            WT(drop, "Ya da resim dosyasını seç. JPEG ya da PNG.", 14.868f, fam: "nunito").style.unityTextAlign = TextAnchor.UpperCenter;
        }
        else
        {
            var rrow = WBoxEl(r, Rgba(0, 0, 0, .35f), GoldDark, 8);
            rrow.style.flexDirection = FlexDirection.Row;
            rrow.style.alignItems = Align.Center;
            Pad(rrow, 6, 6, 6, 6);
            rrow.style.marginBottom = 4;
            var im = new Image { image = feedbackTexture, scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
            im.style.width = 120;
            im.style.height = 68;
            im.style.marginRight = 10;
            im.style.flexShrink = 0;
            Border(im, 1, Rgba(246, 220, 156, .4f), 5);
            rrow.Add(im);
            var xb = UiKit.Div(null, rrow);                            // kart üstündeki düğme
            xb.pickingMode = PickingMode.Position;
            xb.style.position = Position.Absolute;
            xb.style.left = 112; xb.style.top = 0; xb.style.width = xb.style.height = 20;
            xb.style.justifyContent = Justify.Center;
            xb.style.backgroundImage = new StyleBackground(OrbTexture(
                new Color32(200, 64, 42, 255), new Color32(140, 40, 26, 255),
                new Color32(90, 20, 12, 255), new Color32(122, 42, PORTRAIT_LAYER, 255), 1, 64));
            WT(xb, "✕", 11, 700, new Color32(255, 233, 216, 255), "nunito").style.unityTextAlign = TextAnchor.MiddleCenter;
            xb.tooltip = "Resmi kaldır";
            // Clearing both image fields and redrawing brings the drop area back; the typed text
            // is kept because the redraw reuses the field.
            UiKit.Click(xb, () => { KAudio.Instance?.Play("click", .5f); fbImg = null; feedbackTexture = null; OpenFeedback(true); });
            WT(rrow, fbImgInfo, 14.868f).style.flexShrink = 1;
        }
        var bot = Row(r, Justify.SpaceBetween);
        bot.style.marginTop = 8;
        // The counter starts from the field's current value, because a reused field may already
        // hold text.
        var cnt = WT(bot, (((BaseField<string>)txt).value ?? "").Length + " / 1000", 12.744f, col: MUTED, fam: "nunito");
        ((INotifyValueChanged<string>)txt).RegisterValueChangedCallback(e =>
            cnt.text = (e.newValue ?? "").Length + " / 1000");
        var bl = Row(bot);
        var btn = WBtn(bl, "Destek Kayıtlarım", () => KApp.OpenSite("destek"));
        btn.tooltip = "sytato.com: destek kaydı aç, kayıtlarının durumunu takip et";
        // While an upload is running, the button shows a loading label and the last argument is
        // false. The message text is read when the button is clicked, not when it is built.
        WBtn(bl, fbBusy ? "Resim yükleniyor..." : "Gönder", () => StartCoroutine(FbSend(((BaseField<string>)txt).value)),
            false, false, !fbBusy).style.marginLeft = 8;
    }

    /// <summary>İnce kesik çerçeve: kenarlar kesik çizgi, köşeler yay.</summary>
    static void DashRect(MeshGenerationContext mgc, Vector2 sz, Color c, float rad)
    {
        var p2 = mgc.painter2D;
        // Dashes restart every 9 units from a; for a 100-unit edge they start at 0, 9, …, 99, and
        // Min trims the last one to a single unit so it stops at b. A zero-length edge makes d
        // invalid, but then the loop never runs.
        void Dash(Vector2 a, Vector2 b)      // a→b bir kenar
        {
            float len = Vector2.Distance(a, b);
            Vector2 d = (b - a) / len;
            for (float t = 0; t < len; t += 9)     // 5px çizgi + 4px boşluk
            {
                p2.BeginPath();
                p2.MoveTo(a + d * t);
                p2.LineTo(a + d * Mathf.Min(len, t + 5));
                p2.Stroke();
            }
        }
        p2.strokeColor = c;
        p2.lineWidth = 1.5f;
        // e is half the 1.5 line width, so the stroke sits just inside the rectangle's edges.
        float w = sz.x, h = sz.y, e = .75f;
        // Each straight edge stops rad short of both corners, leaving room for the corner arcs.
        Dash(new Vector2(rad, e), new Vector2(w - rad, e));
        Dash(new Vector2(rad, h - e), new Vector2(w - rad, h - e));
        Dash(new Vector2(e, rad), new Vector2(e, h - rad));
        Dash(new Vector2(w - e, rad), new Vector2(w - e, h - rad));
        // köşeler: yay
        foreach (var (cx, cy, a0) in new[] { (rad, rad, 180f), (w - rad, rad, 270f), (w - rad, h - rad, 0f), (rad, h - rad, 90f) })
        {
            p2.BeginPath();
            // Each arc is centred rad in from its corner and sweeps 90 degrees from its start
            // angle, covering top-left (180), top-right (270), bottom-right (0) and bottom-left
            // (90).
            p2.Arc(new Vector2(cx, cy), rad - e, a0, a0 + 90, ArcDirection.Clockwise);
            p2.Stroke();
        }
    }

    IEnumerator FbShot()
    {
        // The whole UI root is hidden, and its previous display value kept, so the screenshot
        // shows only the game view.
        var root = UiKit.Root;                          // ekran yakalamada HUD gizlensin
        var was = root.style.display;
        root.style.display = DisplayStyle.None;
        // ScreenCapture's texture capture has to run after rendering, so the coroutine waits for
        // the end of the frame.
        yield return new WaitForEndOfFrame();
        Texture2D src = null;
        try
        {
            src = ScreenCapture.CaptureScreenshotAsTexture();
        }
        catch { }
        // Display is restored before the failure check, so the HUD comes back even when capture
        // fails or throws.
        root.style.display = was;
        if (src == null) { Toast("Görüntü alınamadı.", "#ff8a7a"); yield break; }
        FbSetImage(src, "Oyun görüntüsü");
        // FbSetImage makes its own resized copy, so the capture texture can be destroyed right
        // away.
        Destroy(src);
    }
    void FbFile()
    {
        string path = KFileDlg.OpenImage("Resim seç");
        if (string.IsNullOrEmpty(path)) return;
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // The extension is checked before any bytes are read, so other files are rejected without
        // loading them.
        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
        { Toast("Yalnızca PNG ya da JPEG resim eklenebilir.", "#ff8a7a"); return; }
        // The 2×2 size is only a starting size; LoadImage resizes the texture to the decoded
        // image, and a false result is treated like an exception.
        var src = new Texture2D(2, 2);
        try
        {
            if (!src.LoadImage(System.IO.File.ReadAllBytes(path))) throw new Exception();
        }
        catch { Toast("Resim okunamadı.", "#ff8a7a"); Destroy(src); return; }
        FbSetImage(src, System.IO.Path.GetFileName(path));
        Destroy(src);
    }
    void FbSetImage(Texture2D src, string label)
    {
        // The longer side is capped at 1600 and images are never enlarged: 3200×1800 gives k = 0.5
        // and 1600×900, while 800×600 keeps k = 1.
        float k = Mathf.Min(1, 1600f / Mathf.Max(src.width, src.height));
        int w = Mathf.RoundToInt(src.width * k), h = Mathf.RoundToInt(src.height * k);
        // The scaling is done by blitting into a temporary render texture and reading it back into
        // an RGB24 texture, which drops alpha. The previously active render texture is restored
        // afterwards and the temporary one released.
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        byte[] jpg = tex.EncodeToJPG(82);
        // On rejection only the new texture is destroyed, so any image attached earlier stays in
        // place.
        if (jpg.Length > 2 * 1024 * 1024) { Toast("Resim çok büyük (en çok 2 MB).", "#ff8a7a"); Destroy(tex); return; }
        fbImg = jpg;
        feedbackTexture = tex;
        // The size is rounded to whole KB with a minimum of 1, so a 300-byte file shows "1 KB".
        fbImgInfo = label + " · " + w + "×" + h + " · " + Mathf.Max(1, Mathf.RoundToInt(jpg.Length / 1024f)) + " KB";
        KAudio.Instance?.Play("select", .5f);
        // The window is redrawn only if it is still open, so the preview card replaces the drop
        // area.
        if (Shown("fb")) OpenFeedback(redraw: true);
    }

    IEnumerator FbSend(string text)
    {
        text = (text ?? "").Trim();
        // The length check uses the trimmed text, so whitespace does not count toward the
        // 5-character minimum.
        if (text.Length < 5) { Toast("Biraz daha ayrıntı yaz (en az 5 karakter).", "#ff8a7a"); yield break; }
        string img = null;
        if (fbImg != null)
        {
            // fbBusy is set and the window redrawn before the upload starts, so the send button
            // shows as loading and cannot be pressed again.
            fbBusy = true;
            OpenFeedback(redraw: true);          // düğme yükleniyor göstersin
            long code = 0; JToken j = null;
            yield return SytatoApi.PostBytes("/api/fb-img", fbImg, "image/jpeg", (c, r) => { code = c; j = r; });
            fbBusy = false;
            // fbBusy is cleared before the status check, so the button comes back whether or not
            // the upload succeeded.
            if (Shown("fb")) OpenFeedback(redraw: true);
            // A non-2xx status aborts the whole send and shows the server's error text or a
            // default message; the image stays attached so the player can retry.
            if (code < 200 || code >= 300) { Toast(KData.Str(j?["error"], "Resim yüklenemedi."), "#ff8a7a"); yield break; }
            // If the response has no "id", img stays null and the message is sent without an
            // image.
            img = KData.Str(j?["id"], null);
        }
        if (img != null) Game.Send("fb", "cat", feedbackCategory, "text", text, "img", img);
        else Game.Send("fb", "cat", feedbackCategory, "text", text);
    }
    /// <summary>
    /// Clears only the image; feedbackCategory is kept for the next report.
    /// </summary>
    public void FbSent() { fbImg = null; feedbackTexture = null; Close("fb"); Toast("Gönderildi, teşekkürler!", "#9be37a"); }

    // "Hareketler" — kart ızgarası; sohbete komut yazmak da çalışır
    void OpenEmotes()
    {
        // The window is anchored 560 units above the bottom of the screen and centred
        // horizontally.
        var r = Win("emote", 420, UiKit.ScreenWidth / 2f - 210, UiKit.ScreenHeight - 560, "Hareketler");
        var gl = UiKit.Div("em-grid", r);
        foreach (var e in (StaticData["EMOTES"] as JObject) ?? new JObject())
        {
            // The emote key is used both for the icon path and for Game.Emote, and each
            // iteration's closure keeps its own k.
            string k = e.Key;
            var b = UiKit.Div("em-b", gl);
            UiKit.Skin(b, "op");
            UiKit.Img("icons/emotes/" + k, "em-i", b);
            UiKit.Txt(KData.Str(e.Value["name"], ""), "kop-t", b, "nunito", 800);      // hareketin sohbet adı
            // If the emote has no "cmd" entries, the tooltip is just "/".
            b.tooltip = "/" + KData.Strs(e.Value["cmd"]).FirstOrDefault();
            UiKit.Click(b, () => { KAudio.Instance?.Play("click", .5f); Game.Emote(k); Close("emote"); });
        }
        UiKit.Txt("Sohbete /selam, /otur gibi de yazabilirsin.", "note", r, null, 0);
    }

    /// <summary>
    /// A window counts as shown only while its element is attached to a panel; an entry left in
    /// wins is not enough.
    /// </summary>
    bool Shown(string k) => wins.TryGetValue(k, out var w) && w.panel != null;

    /// <summary>Web panel çerçevesi: başlık şeridi + sağ üstte Kapat düğmesi; gövdeyi (kbd) döndürür.</summary>
    static VisualElement WebPanel(VisualElement parent, string cls, string title, Action onClose)
    {
        // body is the outer frame that receives the title, close button and body; callers get back
        // the inner "kbd" element, and Win reaches the frame through its parent.
        var body = UiKit.Div("wwin kpnl " + cls, parent);
        body.pickingMode = PickingMode.Position;
        UiKit.Skin(body, "panel");                                // @panel: kahverengi kart
        if (title != null)
        {
            var hc = WTxt("#w-char > h2", body, UiKit.ToUpperTurkish(title), TextAnchor.UpperCenter);
            {
                hc.AddToClassList("wwin-h2");
                hc.AddToClassList("khd");                          // sürükleme tutacağı
                hc.style.position = Position.Relative; hc.style.width = StyleKeyword.Auto;
                hc.style.height = 36; hc.style.whiteSpace = WhiteSpace.NoWrap; hc.style.paddingTop = 2;
                hc.pickingMode = PickingMode.Position;
                body.userData = hc;                            // Drag buraya bağlı (başlık)
                hc.style.flexShrink = 0;
                hc.style.height = 44; hc.style.minHeight = 44; hc.style.marginTop = -8;
                var wp = GetWebElementRect("win_h2");
                var banner = WImg("win_h2", hc, 0, 0, wp.width, wp.height);
                banner.style.left = StyleKeyword.Auto; banner.style.top = StyleKeyword.Auto;   // WImg'in left:0;top:0 konumunu kaldır
                banner.style.position = Position.Absolute;
                var wpad = GetWebPadding("win_h2");
                banner.style.left = Length.Percent(50);   // ortala
                // The banner's left edge is at 50% of the title, and this negative margin pulls it
                // back by half its width plus its left padding, so it ends up centred.
                banner.style.marginLeft = -wp.width / 2f - wpad.x;
                banner.style.bottom = -wpad.w;
            }
        }
        if (onClose != null)
        {
            var xr = GetWebRect("#w-char .close", 0);                     // Kapat düğmesi web'deki .close kutusunun yerinde
            var pr = GetWebRect("#w-char", 0);
            var x = UiKit.Div("kx2", body);
            x.style.position = Position.Absolute;
            // The close button's offsets are measured from the frame's right and top edges in the
            // web layout's rectangles, so it lands where the web layout places its close box.
            x.style.right = pr.xMax - xr.xMax; x.style.top = xr.y - pr.y;
            x.style.width = xr.width; x.style.height = xr.height;
            WHover(x, "win_x", "win_x_h");
            x.tooltip = "Kapat";
            UiKit.Click(x, () => { KAudio.Instance?.Play("click", .5f); onClose(); });
        }
        var bd = UiKit.Div("kbd", body);                          // gövde alanı (flex:1)
        return bd;
    }

    VisualElement Win(string k, float w, float x, float y, string title = null)
    {
        Close(k);                                                       // aynı panel bir kez açılsın
        // The title falls back to the WIN_TITLE entry for the key, and then to the key itself.
        var bd = WebPanel(winLayer, "h-win", title ?? WIN_TITLE.GetValueOrDefault(k, k), () => Close(k));
        var p = bd.parent;
        p.style.width = w;
        if (winPos.TryGetValue(k, out var sp))                         // kapat-aç arası panel yerinde kalsın
        { p.style.left = sp.x; p.style.top = sp.y; }
        else
        {
            p.style.left = (UiKit.ScreenWidth - w) / 2f;
            p.style.top = 20;
            // The geometry callback is registered only when no saved position exists, that is, for
            // a window that has never been dragged.
            p.RegisterCallback<GeometryChangedEvent>(new WindowContext { Hud = this, WindowKey = k, Window = p }.OnGeometryChanged);
        }
        p.style.maxHeight = UiKit.ScreenHeight - 40;                                 // başlık hep tutulabilsin diye üstten daralabilsin
        // With trickle-down, the window comes to the front before its children handle the press,
        // so a click on any button also raises the window.
        p.RegisterCallback<PointerDownEvent>(_ => { winLayer.BringToFront(); p.BringToFront(); }, TrickleDown.TrickleDown);   // en son tıklanan önde
        // Without a title there is no "khd" element, and Drag then returns without making the
        // window draggable.
        Drag(p, p.Q(null, "khd"), k);                                 // başlıktan sürüklenir
        // wins holds the inner body, not the frame, which is why Shown checks the body's panel.
        wins[k] = bd;
        UiKit.Appear(p);                                                  // panel açılırken hafifçe büyüyerek belirir
        KAudio.Instance?.Play("page", .4f);
        return bd;
    }

    /// <summary>Çerçevesi sürüklenebilir: handle'dan (başlık) tut → p hareket eder.</summary>
    void Drag(VisualElement p, VisualElement handle, string k)
    {
        if (handle == null) return;
        handle.pickingMode = PickingMode.Position;
        // from and start belong to this window's handlers; from being null means no drag is in
        // progress.
        Vector2? from = null; Vector2 start = default;
        handle.RegisterCallback<PointerDownEvent>(e =>
        {
            // Only the primary button starts a drag, and the position is saved right away, so even
            // a plain click records where the window is.
            if (e.button != 0) return;
            start = new Vector2(p.resolvedStyle.left, p.resolvedStyle.top);
            winPos[k] = start;
            from = e.position;
            // Capturing the pointer keeps move and up events coming to the title even when the
            // pointer leaves it.
            handle.CapturePointer(e.pointerId);
        });
        handle.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!from.HasValue) return;
            Vector2 d = (Vector2)e.position - from.Value;
            // At least 80 units of the window stay on screen horizontally; a 400-wide window can
            // move between x = -320 and ScreenWidth - 80.
            float x = Mathf.Clamp(start.x + d.x, -p.layout.width + 80, UiKit.ScreenWidth - 80);
            // Vertically the top edge stays between 0 and 40 units above the bottom, so the title
            // bar can always be reached.
            float y = Mathf.Clamp(start.y + d.y, 0, UiKit.ScreenHeight - 40);
            p.style.left = x; p.style.top = y;
            winPos[k] = new Vector2(x, y);                   // yeniden açınca oraya gelsin
        });
        handle.RegisterCallback<PointerUpEvent>(e => { from = null; handle.ReleasePointer(e.pointerId); });
    }
}
