/*
 * Builds the settings-window widgets of the HUD and the panels that use them: setting rows,
 * skinned buttons, a custom dropdown, a snapping slider, checkboxes, the dock visibility picker,
 * the key-rebinding window, the FPS overlay and a few small helpers. The dropdown keeps its open
 * state in the shared selPop and selOwner fields, so at most one popup is open at a time and
 * CloseSel is the one place that tears it down. Key rebinding is split between OpenKeys, which
 * sets rebind and redraws, and RebindTick, which polls the keyboard while that field is set.
 * FpsTick treats each call as one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using K = UiKit;

/// <summary>GameHud parçası — Ayarlar penceresi + Kısayollar + Dock parçası + FPS yardımcıları.</summary>
public partial class GameHud
{
    // ============================================================= Ayarlar

    VisualElement SetRow(VisualElement p, string name, string hint = null, bool big = false)
    {
        // Builds a label-and-control row: the name (and optional hint) sits on the left, and with
        // SpaceBetween whatever the caller adds next is pushed to the right edge. The hint is used
        // twice, as the row tooltip and as a muted second line.
        var r = Row(p, Justify.SpaceBetween);
        Pad(r, 8, 2, 8, 2);
        r.style.borderBottomWidth = 1;
        r.style.borderBottomColor = LINE15;
        r.pickingMode = PickingMode.Position;
        if (hint != null) r.tooltip = hint;
        var l = K.Div(null, r);
        // The label ignores picking so the row itself receives hover and shows the tooltip.
        l.pickingMode = PickingMode.Ignore;
        l.style.flexShrink = 1;
        l.style.marginRight = 8;
        // The big variant changes only the font, size and colour of the name.
        if (big) WT(l, name, 15.93f, 600, GoldHighlight, "baloo");
        else WT(l, name, 14.868f, 600, null, "nunito");
        if (hint != null)
        {
            var h = WT(l, hint, 11.682f, 600, MUTED, "nunito");
            // Caps the hint width so long hints wrap instead of crowding the control.
            h.style.maxWidth = 250;
            h.style.marginTop = 2;
        }
        return r;
    }

    VisualElement SetBtn(VisualElement p, string text, string skin, string hover, Color col, Action fn, float size = 14.868f)
    {
        // Builds a skinned button whose skin swaps to the hover skin on hover. It plays the click
        // sound before running the caller's action.
        var b = K.Div(null, p);
        b.pickingMode = PickingMode.Position;
        b.style.justifyContent = Justify.Center;
        WHover(b, skin, hover, 8);
        VisualElement t = WT(b, text, size, 500, col, "baloo");
        t.style.unityTextAlign = TextAnchor.MiddleCenter;
        t.style.letterSpacing = 1;
        t.style.textShadow = new StyleTextShadow(new TextShadow
        {
            offset = new Vector2(0, 1),
            blurRadius = 2,
            color = Color.black
        });
        K.Click(b, () => { KAudio.Instance?.Play("click", 0.5f, 1f, 40f); fn(); });
        return b;
    }

    /// <summary>Özel açılır seçim.</summary>
    VisualElement WSelect(VisualElement p, (string, string)[] opts, string cur, Action<string> on, string disabled = null, float w = 190)
    {
        // Builds a dropdown showing the label of the current value. The popup is created on demand
        // in modalLayer, so the page's own layout does not clip it.
        var s = K.Div(null, p);
        s.pickingMode = PickingMode.Position;
        s.style.width = w;
        s.style.height = 29.1f;
        s.style.flexShrink = 0;
        s.style.justifyContent = Justify.Center;
        Pad(s, 0, 28, 0, 8);
        WSkin(s, "sel2", 4);
        // FirstOrDefault on a tuple array yields (null, null) when nothing matches, so Item2 is
        // null and the raw value is shown as its own label.
        var cur0 = opts.FirstOrDefault(o => o.Item1 == cur).Item2 ?? cur;
        var lab = WT(s, cur0, 13.33f, 400, InkColor);
        lab.style.whiteSpace = WhiteSpace.NoWrap;
        lab.style.overflow = Overflow.Hidden;
        K.Click(s, () =>
        {
            // A second click on the same dropdown closes it. A click on a different one first
            // closes any other open popup, because they share one selPop/selOwner pair.
            if (selOwner == s) { CloseSel(); return; }
            CloseSel();
            KAudio.Instance?.Play("click", 0.4f, 1f, 40f);
            WSkin(s, "fld2_f", 4);
            s.Q("_arr");
            var pop = K.Div(null, modalLayer);
            pop.pickingMode = PickingMode.Position;
            selPop = pop;
            selOwner = s;
            pop.style.position = Position.Absolute;
            pop.style.backgroundColor = new Color(16 / 255f, 10 / 255f, 5 / 255f, 0.98f);
            Border(pop, 1, GOLD, 4);
            Pad(pop, 3, 0, 3, 0);
            // Positions the popup under the field by converting the field's world bounds into
            // modalLayer coordinates.
            var wb = s.worldBound;
            var local = modalLayer.WorldToLocal(wb.position);
            pop.style.left = local.x;
            pop.style.width = wb.width;
            // Each item is 26 high, plus 8 for the popup's padding and border. Example: 5 options
            // give 138; if local.y + field height + 138 would pass ScreenHeight − 4, the popup
            // opens above the field at local.y − 140 instead.
            var popH = opts.Length * 26 + 8;
            pop.style.top = local.y + wb.height + popH > K.ScreenHeight - 4 ? local.y - popH - 2 : local.y + wb.height + 2;
            foreach (var (v, t) in opts)
            {
                // Copies the loop value so each item's click closure keeps its own option.
                var vv = v;
                var dis = v == disabled;
                var sel = v == cur;
                var it = K.Div(null, pop);
                it.pickingMode = PickingMode.Position;
                it.style.height = 26;
                it.style.justifyContent = Justify.Center;
                Pad(it, 0, 8, 0, 8);
                // The disabled option is drawn at 35% white and gets no handlers, so it cannot be
                // chosen. The current option is bold and gold.
                var il = WT(it, t, 13.33f, sel ? 700 : 400, dis ? new Color(1, 1, 1, 0.35f) : sel ? GoldHighlight : InkColor);
                il.style.whiteSpace = WhiteSpace.NoWrap;
                if (sel) it.style.backgroundColor = Rgba(217, 181, 106, 0.16f);
                if (!dis)
                {
                    it.RegisterCallback<PointerEnterEvent>(_ => { it.style.backgroundColor = Rgba(217, 181, 106, 0.3f); il.style.color = GoldHighlight; });
                    it.RegisterCallback<PointerLeaveEvent>(_ => { it.style.backgroundColor = sel ? Rgba(217, 181, 106, 0.16f) : UnityEngine.Color.clear; il.style.color = sel ? GoldHighlight : InkColor; });
                    // Choosing an option updates the label and the captured cur, so the next time
                    // the popup opens the new value is marked. Picking the already-current value
                    // only closes the popup.
                    K.Click(it, () => { CloseSel(); if (vv == cur) return; KAudio.Instance?.Play("select", 0.5f, 1f, 40f); lab.text = t; cur = vv; on(vv); });
                }
            }
            K.Appear(pop, 0.18f, 0.97f, 0);
            // The outside-click listener goes on the root in the trickle-down phase, so it sees
            // every pointer-down before the target does. It is attached 30 ms after the popup
            // opens.
            pop.schedule.Execute(() => K.Root.RegisterCallback<PointerDownEvent>(OutsideSel, TrickleDown.TrickleDown)).StartingIn(30);
        });
        return s;
    }

    void CloseSel()
    {
        // Each step is guarded, so calling this with nothing open changes nothing. The owner's
        // closed skin is restored before the references are dropped.
        if (selOwner != null) WSkin(selOwner, "sel2", 4);
        selPop?.RemoveFromHierarchy();
        selPop = null;
        selOwner = null;
        if (K.Root != null) K.Root.UnregisterCallback<PointerDownEvent>(OutsideSel, TrickleDown.TrickleDown);
    }
    void OutsideSel(PointerDownEvent ev)
    {
        // Walks from the pressed element up through its parents. A press inside the popup or on
        // its own field is left to those handlers; any other press closes the popup.
        for (var e = ev.target as VisualElement; e != null; e = e.parent)
            if (ReferenceEquals(e, selPop) || ReferenceEquals(e, selOwner)) return;
        CloseSel();
    }

    VisualElement WRange(VisualElement p, float val, Action<float> on, Action release = null, float w = 170)
    {
        // Builds a horizontal slider: a track, a 16-px orb thumb and a glow behind the thumb.
        // Values lie in 0..1; `on` fires on every change and `release` fires once when the drag
        // ends.
        var s = K.Div(null, p);
        s.pickingMode = PickingMode.Position;
        s.style.width = w;
        s.style.height = 16;
        s.style.flexShrink = 0;
        var tr = K.Div(null, s);
        tr.pickingMode = PickingMode.Ignore;
        Abs(tr, 0, 5, w, 6);
        BgGrad(tr, new Color32(10, 6, 3, 255), new Color32(42, 27, 12, 255));
        Border(tr, 1, GoldDark, 3);
        var th = K.Div(null, s);
        th.pickingMode = PickingMode.Ignore;
        th.style.position = Position.Absolute;
        th.style.top = 0;
        th.style.width = 16;
        th.style.height = 16;
        th.style.backgroundImage = new StyleBackground(OrbTexture(new Color32(255, 241, 196, 255), GOLD, GoldDark, new Color32(58, 39, 14, 255), 1.6f, 64));
        var glow = K.Div(null, th);
        glow.pickingMode = PickingMode.Ignore;
        glow.style.position = Position.Absolute;
        glow.style.left = -5;
        glow.style.top = -5;
        glow.style.width = 26;
        glow.style.height = 26;
        glow.style.backgroundImage = new StyleBackground(GlowTex());
        glow.SendToBack();
        // Places the thumb for the starting value before any input. Values outside 0..1 are
        // clamped.
        SetThumbPosition(val);
        var down = false;
        s.RegisterCallback<PointerDownEvent>(OnPointerDown);
        s.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        s.RegisterCallback<PointerUpEvent>(OnPointerUp);
        // The thumb travels w − 16 pixels, so its left edge never runs past the track end.
        void SetThumbPosition(float v) { th.style.left = (w - 16) * Mathf.Clamp01(v); }
        void OnPointerDown(PointerDownEvent e)
        {
            down = true;
            // Starting a drag closes any open dropdown. Capturing the pointer keeps move and up
            // events arriving after the pointer leaves the slider.
            CloseSel();
            s.CapturePointer(e.pointerId);
            SetFromPointer(e.localPosition.x);
        }
        void OnPointerMove(PointerMoveEvent e) { if (down && s.HasPointerCapture(e.pointerId)) SetFromPointer(e.localPosition.x); }
        void OnPointerUp(PointerUpEvent e) { if (!down) return; down = false; s.ReleasePointer(e.pointerId); release?.Invoke(); }
        void SetFromPointer(float x)
        {
            // Subtracts half the thumb width so the thumb centre follows the pointer, then snaps
            // to steps of 0.05. Example: w = 170, x = 85 gives 77 / 154 = 0.5, then ×20 = 10, /20
            // = 0.5, and the thumb left edge is 77.
            var v = Mathf.Clamp01(Mathf.Round((x - 8f) / (w - 16) * 20) / 20);
            SetThumbPosition(v);
            on(v);
        }
        return s;
    }

    static Texture2D GlowTex()
    {
        // Builds the glow texture once and keeps it in gradCache. The `!tx` check rebuilds it if
        // the cached Unity object has been destroyed.
        if (!gradCache.TryGetValue("glow", out var tx) || !tx)
        {
            tx = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (var y = 0; y < 32; y++)
                for (var x = 0; x < 32; x++)
                {
                    // t is the pixel's distance from the centre divided by the 16-px radius. Alpha
                    // is 0.5 out to t = 0.6 and then fades linearly to 0 at t = 1. Example: a
                    // pixel 12 px out gives t = 0.75, so alpha = 0.5 × 0.25 / 0.4 = 0.3125.
                    var t = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    tx.SetPixel(x, y, new Color(0.8509804f, 0.70980394f, 0.41568628f, 0.5f * Mathf.Clamp01((1 - t) / 0.4f) * (t > 0.4f ? 1 : 1)));
                }
            tx.Apply();
            gradCache["glow"] = tx;
        }
        return tx;
    }

    VisualElement WCheck(VisualElement p, bool on)
    {
        var c = K.Div(null, p);
        // The checkbox ignores picking, so clicks land on the row that contains it. It only shows
        // the on or off skin.
        c.pickingMode = PickingMode.Ignore;
        c.style.width = c.style.height = 16;
        c.style.flexShrink = 0;
        WSkin(c, on ? "chk_on" : "chk_off", 0);
        return c;
    }

    static HashSet<string> DockHidden()
    {
        // Hidden dock keys are stored as one comma-separated PlayerPrefs string. Empty entries are
        // dropped, so the empty default gives an empty set.
        return new HashSet<string>(PlayerPrefs.GetString("kz_dock_hide", "").Split(',').Where(x => x != ""));
    }

    void DockPick(VisualElement p)
    {
        var hidden = DockHidden();
        var grid = K.Div(null, p);
        grid.style.flexDirection = FlexDirection.Row;
        grid.style.flexWrap = Wrap.Wrap;
        grid.pickingMode = PickingMode.Ignore;
        // Lists each dock entry as a half-width row with a checkbox, so two entries fit per line.
        // Hidden entries are dimmed to 55% opacity.
        foreach (var (key, nm, tip) in DOCK)
        {
            // The "set" entry gets no handlers below, so it always stays visible in the dock.
            var locked = key == "set";
            var vis = !hidden.Contains(key);
            var row = K.Div(null, grid);
            row.pickingMode = PickingMode.Position;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            Pad(row, 3, 4, 3, 4);
            row.style.height = 22.31f;
            row.style.width = Length.Percent(50);
            row.style.marginBottom = 4;
            row.style.borderTopLeftRadius = row.style.borderTopRightRadius = row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = 3;
            if (!vis) row.style.opacity = 0.55f;
            var chk = WCheck(row, vis);
            chk.style.marginRight = 7;
            // Removes a trailing parenthesised suffix from the tooltip unless it begins with
            // "Esc". Example: "Map (M)" becomes "Map", while "Close (Esc)" is kept.
            VisualElement nmL = WT(row, System.Text.RegularExpressions.Regex.Replace(tip, @" \((?!Esc)[^)]*\)$", ""), 12.744f, 600);
            nmL.style.whiteSpace = WhiteSpace.NoWrap;
            nmL.style.flexShrink = 0;
            if (!locked)
            {
                var nm0 = key;
                // Hover swaps a hidden entry's checkbox to the hover skin and back. It re-reads
                // PlayerPrefs each time, so it reflects clicks made since the list was built.
                row.RegisterCallback<PointerEnterEvent>(_ => { row.style.backgroundColor = Rgba(212, 171, 94, 0.1f); if (DockHidden().Contains(nm0)) WSkin(chk, "chk_h", 0); });
                row.RegisterCallback<PointerLeaveEvent>(_ => { row.style.backgroundColor = UnityEngine.Color.clear; if (DockHidden().Contains(nm0)) WSkin(chk, "chk_off", 0); });
                K.Click(row, () =>
                {
                    var h = DockHidden();
                    // Remove returns false when the key was not hidden, so one call toggles the
                    // key either way. The set is saved right away and the dock is rebuilt to
                    // match.
                    if (!h.Remove(nm0)) h.Add(nm0);
                    PlayerPrefs.SetString("kz_dock_hide", string.Join(",", h));
                    PlayerPrefs.Save();
                    KAudio.Instance?.Play("click", 0.5f, 1f, 40f);
                    var nv = !h.Contains(nm0);
                    WSkin(chk, nv ? "chk_on" : "chk_h", 0);
                    row.style.opacity = nv ? 1 : 0.55f;
                    RebuildDock();
                });
            }
        }
    }

    void OpenKeys(bool redraw = false)
    {
        VisualElement bd;
        // A redraw reuses the open window's body and clears it. If the window is no longer open
        // there is nothing to redraw.
        if (redraw)
        {
            if (!wins.TryGetValue("keys", out bd)) return;
            bd.Clear();
        }
        else
        {
            // Opens a 420-wide window centred horizontally by taking half its width off the
            // screen's midpoint.
            bd = Win("keys", 420, K.ScreenWidth / 2f - 210, 90, "Kısayol Tuşları");
        }
        WNote(bd, "Değiştirmek istediğin eyleme tıkla, sonra yeni tuşa bas. Enter (sohbet) ve Esc (pencereleri kapat) sabittir.").style.marginTop = 0;
        var list = ScrollBody(bd, K.ScreenHeight * 0.6f);
        // ScrollBody returns the content container; the margin is set on the element two levels
        // above it.
        list.parent.parent.style.marginTop = 8;
        foreach (var e in SytatoGame.KEY_ACTIONS)
        {
            var act = e[0];
            var r = Row(list, Justify.SpaceBetween);
            Pad(r, 3, 0, 3, 0);
            r.style.borderBottomWidth = 1;
            r.style.borderBottomColor = LINE15;
            ((VisualElement)WT(r, e[1], 14.868f, 600, null, "nunito")).style.flexShrink = 1;
            // The action whose key is being awaited shows a prompt in yellow with a yellow border.
            // Clicking any row's button makes that action the awaited one and redraws the window.
            var wait = rebind == act;
            var cur = SytatoGame.Binding(act);
            var db = SetBtn(r, wait ? "Bir tuşa bas..." : string.IsNullOrEmpty(cur) ? "—" : K.ToUpperTurkish(cur), "gh2", "gh2_h",
                wait ? (Color)new Color32(255, 216, 74, 255) : GoldButton, () => { rebind = act; OpenKeys(true); });
            db.style.minWidth = 110;
            db.style.height = 34;
            Pad(db, 0, 12, 0, 12);
            if (wait) Border(db, 1, new Color32(255, 216, 74, 255), 4);
        }
        var reset = SetBtn(bd, "Varsayılana Dön", "gh2", "gh2_h", GoldButton, () =>
        {
            // Deletes every stored "key_" override and cancels any pending rebind before
            // redrawing.
            foreach (var e in SytatoGame.KEY_ACTIONS) PlayerPrefs.DeleteKey("key_" + e[0]);
            rebind = null;
            OpenKeys(true);
        }, 14.868f);
        reset.style.marginTop = 8;
        reset.style.height = 38;
    }

    /// <summary>Pencere içi kısayol tuşu bekliyor mu?</summary>
    public bool Rebinding => rebind != null && Shown("keys");

    /// <summary>
    /// Runs only while a rebind is pending and the keys window is shown. The first key pressed this
    /// frame is the one handled, and every path clears rebind and redraws.
    /// </summary>
    void RebindTick()
    {
        if (!Rebinding) return;
        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null) return;
        foreach (var kc in kb.allKeys)
        {
            if (!kc.wasPressedThisFrame) continue;
            // Escape cancels the rebind; Enter and NumpadEnter are refused with a toast.
            if (kc.keyCode == UnityEngine.InputSystem.Key.Escape) { rebind = null; OpenKeys(true); return; }
            if (kc.keyCode == UnityEngine.InputSystem.Key.Enter || kc.keyCode == UnityEngine.InputSystem.Key.NumpadEnter)
            {
                Toast("Bu tuş atanamaz.", "#ff8a7a");
                rebind = null;
                OpenKeys(true);
                return;
            }
            // Arrows, Space and Tab get fixed names. Other keys are lowercased with "digit"
            // removed, so Key.Digit5 is stored as "5" and Key.A as "a".
            var k = kc.keyCode switch
            {
                UnityEngine.InputSystem.Key.Space => "space",
                UnityEngine.InputSystem.Key.Tab => "tab",
                UnityEngine.InputSystem.Key.UpArrow => "arrowup",
                UnityEngine.InputSystem.Key.DownArrow => "arrowdown",
                UnityEngine.InputSystem.Key.LeftArrow => "arrowleft",
                UnityEngine.InputSystem.Key.RightArrow => "arrowright",
                _ => kc.keyCode.ToString().ToLowerInvariant().Replace("digit", ""),
            };
            // Saves before rebind is cleared, because rebind supplies the action in the
            // PlayerPrefs key.
            PlayerPrefs.SetString("key_" + rebind, k);
            rebind = null;
            KAudio.Instance?.Play("select", 0.5f, 1f, 40f);
            OpenKeys(true);
            return;
        }
    }

    // ============================================================= FPS & Grafiği

    void FpsTick()
    {
        // Turning the setting off only hides the overlay; the overlay is built lazily the first
        // time it is needed.
        if (!GraphicsSettings.ShowFps)
        {
            if (fpsEl != null) K.Show(fpsEl, false);
            return;
        }
        if (fpsEl == null)
        {
            fpsEl = IgnorePicking(K.Div(null, root));
            fpsEl.style.position = Position.Absolute;
            fpsEl.style.right = 214f;
            fpsEl.style.top = 8;
            fpsEl.style.flexDirection = FlexDirection.Row;
            fpsEl.style.alignItems = Align.Center;
            Pad(fpsEl, 2, 8, 2, 8);
            fpsEl.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0.55f));
            Border(fpsEl, 1, GoldDark, 4);
            fpsT = WT(fpsEl, "", 11.682f, 600);
            fpsT.style.whiteSpace = WhiteSpace.NoWrap;
            fpsG = WT(fpsEl, EscapeText(GraphicsSettings.GpuName), 11.682f, 600, MUTED);
            fpsG.style.whiteSpace = WhiteSpace.NoWrap;
            fpsG.style.marginLeft = 8;
            fpsG.style.paddingLeft = 8;
            fpsG.style.borderLeftWidth = 1;
            fpsG.style.borderLeftColor = Rgba(217, 181, 106, 0.3f);
            // Starts the first measuring window when the overlay is created.
            fpsAt = Time.unscaledTime;
        }
        K.Show(fpsEl, true);
        // Counts calls and keeps the longest unscaled frame time in ms. Unscaled time keeps
        // time-scale changes out of the reading.
        fpsN++;
        fpsWorst = Mathf.Max(fpsWorst, Time.unscaledDeltaTime * 1000f);
        if (Time.unscaledTime - fpsAt < 0.5f) return;
        // After at least 0.5 s, FPS is calls divided by elapsed time. Example: 31 calls in 0.52 s
        // give 59.6, shown as 60 in green; 30–49 shows yellow and below 30 red. The counters then
        // reset.
        var fps = Mathf.RoundToInt(fpsN / (Time.unscaledTime - fpsAt));
        fpsT.text = $"<b><color={(fps >= 50 ? "#7cf07a" : fps >= 30 ? "#ffd84a" : "#ff6a5a")}>{fps}</color></b> FPS <color=#b9a582>{Mathf.RoundToInt(fpsWorst)} ms</color>";
        fpsN = 0;
        fpsAt = Time.unscaledTime;
        fpsWorst = 0f;
    }

    // ----------------------------------------------------- pencere gövdesi (kaydırmalı)

    VisualElement ScrollBody(VisualElement bd, float maxH = 0.0f)
    {
        var sc = new ScrollView(ScrollViewMode.Vertical);
        sc.AddToClassList("kscroll");
        sc.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        sc.AddToClassList("n-scroll");
        // A maxH of zero or less falls back to the screen height minus 240.
        sc.style.maxHeight = maxH > 0 ? maxH : K.ScreenHeight - 240;
        bd.Add(sc);
        // Returns the content container, so callers add rows inside the scrolled area.
        return sc.contentContainer;
    }

    static VisualElement ClassIcon(VisualElement p, string cls, string c = "s-ci")
    {
        // Uses a 30-px class badge with a right margin, for placing before a name in a row.
        var e = ClassBadge(p, cls, 30);
        e.style.marginRight = 8;
        return e;
    }

    void WhisperTo(string nm)
    {
        OpenChat();
        // Opens chat prefilled with a whisper command for the given name, with a trailing space
        // ready for the message.
        chatIn.value = "/w " + nm + " ";
        // After a 30 ms delay, an empty selection at the end of the text puts the caret after the
        // prefill.
        chatIn.schedule.Execute(() => chatIn.SelectRange(chatIn.value.Length, chatIn.value.Length)).StartingIn(30);
    }
}
