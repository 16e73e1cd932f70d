/*
 * Shows the skills window for the current class and the class-change section that follows it, and
 * lets skills be dragged onto the hotbar. Body is the shared window step: it can open the window,
 * it stores a state key for each window, and it skips the rebuild when the key has not changed.
 * RenderSkills builds that key from every value it draws, lists the class skills with their level
 * locks and hotbar positions, then shows the class alternatives and the payment buttons. DragToBar
 * moves a ghost icon with the pointer and, on release over a hotbar slot, assigns the skill there
 * and rebuilds the window.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// ---------- Yetenekler: çubuk + sürükle-bırak + sınıf değişimi
public partial class GameHud : MonoBehaviour
{
    /// <summary>
    /// Builds a modal with a text field, a save button and a cancel button; confirming and
    /// cancelling are handled by the InlineTextEditor, which also holds the callback.
    /// </summary>
    void AskText(string title, string value, int max, System.Action<string> ok)
    {
        var editor = new InlineTextEditor();
        editor.OnConfirm = ok;
        editor.Root = UiKit.Div("h-modal dim", modalLayer);
        VisualElement box = UiKit.Panel(editor.Root, "h-dlg", title, null, "panel");
        box.parent.style.position = Position.Relative;
        editor.InputField = UiKit.Field(box, null, false, max, "n-af");
        // A null value becomes an empty string, so the field always starts with a string.
        editor.InputField.value = value ?? "";
        VisualElement btns = UiKit.Div("h-btns", box);
        btns.style.marginTop = 12f;
        UiKit.Btn("Kaydet", "btn", editor.Confirm, btns, null);
        UiKit.Btn("İptal", "btn_gh", editor.Cancel, btns, null);
        // The key handler is registered in the trickle-down phase, so the editor receives key
        // presses before the field itself handles them.
        editor.InputField.RegisterCallback<KeyDownEvent>(editor.OnKeyDown, TrickleDown.TrickleDown);
        // Focus is requested through the scheduler rather than at once, so it runs on a later
        // update, after the new field has been added to the panel.
        editor.InputField.schedule.Execute(editor.FocusInput);
    }

    /// <summary>
    /// Returns the window to draw into, or sets skip when the caller should stop: skip with null
    /// when window k does not exist, and skip with the window when key matches the last key
    /// rendered for k.
    /// </summary>
    VisualElement Body(string k, float w, float x, float y, bool open, string key, out bool skip)
    {
        skip = false;
        if (open)
        {
            Win(k, w, x, y, null);
            // Forgetting the stored key means the comparison below cannot match, so a window that
            // has just been opened is always rebuilt.
            winKey.Remove(k);
        }
        VisualElement win;
        if (!wins.TryGetValue(k, out win))
        {
            skip = true;
            return null;
        }
        string last;
        if (winKey.TryGetValue(k, out last) && last == key)
        {
            skip = true;
            return win;
        }
        // The key is stored before the window is cleared, so the next call with the same state is
        // skipped.
        winKey[k] = key;
        HideTip();
        win.Clear();
        return win;
    }

    /// <summary>
    /// Only windows that are shown are redrawn; hidden ones are left alone.
    /// </summary>
    void RefreshSocial()
    {
        if (Shown("skills"))
            RenderSkills();
        if (Shown("quest"))
            RenderQuestWin();
        if (Shown("craft"))
            RenderCraftInfo();
        if (Shown("guild"))
            RenderGuild();
        if (Shown("mall"))
            RenderMall();
    }


    // ---------- Yeteneklerim ----------
    void RenderSkills(bool open = false)
    {
        var panel = new JobPanel();
        panel.Hud = this;
        int slv = (int)KData.Num(player?["level"], 1);
        // Every value the window draws goes into the key: level, class, selected alternative,
        // premium, akce, scroll count and the hotbar contents. A change to any of them forces a
        // rebuild, while a change to anything else does not redraw the window.
        string key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", slv, Game.ClassId, ClassChangeSelection, player?["premium"], player?["akce"], Count("class_scroll"), string.Join(",", hbar ?? new string[0]));
        bool skip;
        VisualElement win = Body("skills", 520f, 120f, 90f, open, key, out skip);
        if (skip)
            return;
        VisualElement d = ScrollBody(win, 522f);
        d.style.paddingRight = 4f;
        JToken cdat = StaticData["CLASSES"][Game.ClassId];
        JArray sl = StaticData["SKILL_LEVELS"] as JArray;
        var note = WNote(d, "Çubukta 7 yuva var (1-5 ve F1-F2). Yeteneği buradan ekle ya da simgesini çubuktaki yuvaya sürükle. Çubuktan çıkarmak için yuvayı çubuğun dışına sürükle ya da <b>Çıkar</b>'a bas. <b>İksirler:</b> envanterden (I) iksiri tutup çubuktaki yuvaya sürükle.");
        note.style.marginTop = 0f;
        note.style.marginBottom = 8f;
        var ids = KData.Strs(cdat["skills"]);
        string[] labs = { "1", "2", "3", "4", "5", "F1", "F2" };
        // Skill i gets the bar key "s"+i, and its required level comes from SKILL_LEVELS at the
        // same index. When that list is missing or shorter, the level defaults to 1; for example
        // i=3 with only three entries gives level 1, so the skill is unlocked.
        for (int i = 0; i < ids.Count; i++)
        {
            var slot = new SkillBarSlot();
            slot.Panel = panel;
            JToken sk = StaticData["SKILLS"][ids[i]];
            int lvl = (int)KData.Num(sl != null && i < sl.Count ? sl[i] : null, 1);
            // A skill is locked while the player level is below its required level; locked rows
            // are dimmed and show the unlock level instead of the description.
            bool lk = slv < lvl;
            slot.SkillKey = "s" + i;
            var row = WBoxEl(d, Rgba(0, 0, 0, 0.22f), Rgba(217, 181, 106, 0.18f));
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            Pad(row, 6, 8, 6, 8);
            row.style.marginBottom = 5f;
            if (lk)
                row.style.opacity = 0.55f;
            var mini = WBoxEl(row, Rgba(0, 0, 0, 0.40f), Rgba(217, 181, 106, 0.35f));
            mini.style.width = (mini.style.height = 40f);
            mini.style.flexShrink = 0f;
            mini.style.overflow = Overflow.Hidden;
            mini.style.marginRight = 10f;
            var skImg = new UnityEngine.UIElements.Image
            {
                image = SkIcon(ids[i]),
                scaleMode = UnityEngine.ScaleMode.StretchToFill,
                pickingMode = PickingMode.Ignore,
                style = { flexGrow = 1f },
            };
            mini.Add(skImg);
            // The icon ignores picking while the frame accepts it, so pointer presses land on the
            // frame that DragToBar watches.
            mini.pickingMode = PickingMode.Position;
            DragToBar(mini, slot.SkillKey, skImg.image);
            VisualElement texts = UiKit.Div(null, row);
            texts.style.flexGrow = 1f;
            texts.style.flexShrink = 1f;
            texts.style.minWidth = 0f;
            texts.pickingMode = PickingMode.Ignore;
            WT(texts, EscapeText(KData.Str(sk["name"], "")), 14.868f, 700, InkColor);
            WT(texts, lk ? string.Format("Seviye {0}'de açılır", lvl) : EscapeText(KData.Str(sk["desc"], "")), 11.682f, 600, MUTED);
            // posIdx is the skill's position in the hotbar, mapped to its label; position 5 shows
            // "F1". When the skill is not on the bar, -1 leads to the add button instead.
            int posIdx = hbar == null ? -1 : System.Array.IndexOf(hbar, slot.SkillKey);
            if (posIdx >= 0)
            {
                VisualElement lb = WT(row, labs[posIdx], 12.744f, 600, GoldHighlight, "baloo");
                lb.style.minWidth = 22f;
                lb.style.unityTextAlign = TextAnchor.MiddleCenter;
                lb.style.marginLeft = 10f;
                lb.style.marginRight = 10f;
                WBtn(row, "Çıkar", slot.RemoveFromBar, true, true, true);
            }
            else
                WBtn(row, "Çubuğa ekle", slot.AddToBar, false, true, true).style.marginLeft = 10f;
        }
        var hr = Row(d, Justify.FlexEnd);
        hr.style.marginTop = 10f;
        WBtn(hr, "Çubuğu varsayılana döndür", panel.Refresh, true, true, true).tooltip = "5 yetenek + otomatik can ve mana iksiri";
        WSubH(d, "Sınıf Değiştir");
        var groups = StaticData["CLASS_GROUPS"] as JArray;
        // The first class group accepted by IsClassAllowed supplies the candidates, and
        // IsDifferentClass filters them.
        JToken gs = groups?.FirstOrDefault(panel.IsClassAllowed);
        List<string> alts = KData.Strs(gs?["classes"]).Where(panel.IsDifferentClass).ToList();
        // With no alternatives, only an explanation is shown and the payment section is not built.
        if (alts.Count == 0)
        {
            WNote(d, "Sınıf değiştirme yalnızca alt yollar arasında yapılır: <b>Suikastçı ↔ Okçu</b> ve <b>Şifacı ↔ Efsuncu</b>. " + ClassName2(Game.ClassId) + " sınıfının başka yolu yok.");
            return;
        }
        bool prem = KData.Num(player?["premium"], 0) > 0;
        int scrolls = Count("class_scroll");
        // The cost is 8000 per level, with level 1 as the minimum; level 12 costs 96000. Using a
        // long keeps the product from overflowing an int.
        panel.cost = 8000L * System.Math.Max(1, slv);
        // A previous selection is kept only while it is still among the alternatives; otherwise
        // the first alternative is selected.
        panel.SelectedClass = ClassChangeSelection != null && alts.Contains(ClassChangeSelection) ? ClassChangeSelection : alts[0];
        // The cooldown is read in milliseconds and divided by 60000 to get minutes; the default of
        // 600000 gives 10.
        WNote(d, "Şu anki sınıfın: <b>" + ClassName2(Game.ClassId) + "</b>. Kendi sınıfının diğer yoluna geçebilirsin (Suikastçı ↔ Okçu, Şifacı ↔ Efsuncu). Seviyen, eşyaların, görevlerin ve mesleklerin korunur; yeni yolun kullanamadığı silah çantana iner, stat puanların sıfırlanır (yeniden dağıtırsın). Değiştirince karakterin yeniden girer. " + (prem ? "<color=#ffd84a><b>Premium üyesin: ücretsiz.</b></color>" : "Premium üyeler ücretsiz değiştirir; Premium'suz <b>" + FormatNumber(panel.cost) + " " + Cur + "</b> (seviyene göre) ya da Altın Çarşısı'ndaki <b>" + KData.Str(KData.Item("class_scroll")?["name"], "") + "</b> ile.") + string.Format(" İki değişiklik arasında {0} dakika beklenir.", KData.Num(StaticData["CLASS_CHANGE_CD_MS"], 600000) / 60000f));
        var choices = Row(d, Justify.FlexStart);
        Mar(choices, 8, 0, 8, 0);
        foreach (string c0 in alts)
        {
            var opt = new ClassOptionContext();
            opt.Panel = panel;
            opt.CategoryCode = c0;
            var o = WOpt(choices, c0 == opt.Panel.SelectedClass, opt.SelectCategory);
            o.style.flexGrow = 1f;
            o.style.flexBasis = 0f;
            o.style.marginRight = 8f;
            ClassBadge(o, c0, 26f).style.marginRight = 6f;
            WT(o, ClassName2(c0), 14.868f, 600, c0 == opt.Panel.SelectedClass ? GoldHighlight : InkColor);
        }
        var normalBadge = WBoxEl(d, Rgba(0, 0, 0, 0.25f), new Color32(122, 90, 38, 255), 6f, 1f);
        normalBadge.style.flexDirection = FlexDirection.Row;
        Pad(normalBadge, 8, 8, 8, 8);
        normalBadge.style.marginBottom = 8f;
        ClassBadge(normalBadge, panel.SelectedClass, 34f).style.marginRight = 10f;
        var bt = UiKit.Div(null, normalBadge);
        bt.style.flexShrink = 1f;
        bt.pickingMode = PickingMode.Ignore;
        WT(bt, "<b>" + ClassName2(panel.SelectedClass) + "</b>");
        WInfo(bt, EscapeText(KData.Str(StaticData["CLASSES"][panel.SelectedClass]?["desc"], "")));
        // AddButton places its buttons in this wrapping row.
        panel.Panel = Row(d, Justify.FlexStart);
        panel.Panel.style.flexWrap = Wrap.Wrap;
        // Premium players get the free button; scrolls add a second option; non-premium players
        // also get the silver option, whose last argument is true only when Akce covers the cost.
        if (prem)
            panel.AddButton("Ücretsiz Değiştir", "Premium", false, panel.UsePremiumFree, true);
        if (scrolls > 0)
            panel.AddButton("Belgeyle Değiştir", string.Format("{0} belge", scrolls), prem, panel.UseScrollPayment, true);
        if (!prem)
            panel.AddButton(FormatNumber(panel.cost) + " " + Cur + " ile Değiştir", null, true, panel.UseSilverPayment, Akce >= panel.cost);
    }

    /// <summary>
    /// The ghost variable is shared by the three handlers: it is non-null only while a drag started
    /// on this handle is active.
    /// </summary>
    void DragToBar(VisualElement handle, string k, Texture img)
    {
        UnityEngine.UIElements.Image ghost = null;
        handle.RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent ev)
        {
            // Only the primary button starts a drag.
            if (ev.button != 0)
                return;
            ghost = new UnityEngine.UIElements.Image { image = img, scaleMode = UnityEngine.ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            ghost.style.position = Position.Absolute;
            ghost.style.width = (ghost.style.height = 40f);
            ghost.style.opacity = 0.9f;
            root.Add(ghost);
            var lp = root.WorldToLocal(ev.position);
            // The 20px offset centres the 40px ghost on the pointer.
            ghost.style.left = lp.x - 20f;
            ghost.style.top = lp.y - 20f;
            // Capturing the pointer keeps move and up events coming to the handle after the
            // pointer leaves it.
            handle.CapturePointer(ev.pointerId);
            ev.StopPropagation();
        });
        handle.RegisterCallback<PointerMoveEvent>(delegate (PointerMoveEvent ev)
        {
            if (ghost == null)
                return;
            var lp = root.WorldToLocal(ev.position);
            ghost.style.left = lp.x - 20f;
            ghost.style.top = lp.y - 20f;
        });
        handle.RegisterCallback<PointerUpEvent>(delegate (PointerUpEvent ev)
        {
            if (ghost == null)
                return;
            ghost.RemoveFromHierarchy();
            ghost = null;
            handle.ReleasePointer(ev.pointerId);
            // The drop target is the first non-null hotbar slot whose world bounds contain the
            // release point. When the release falls outside every slot, idx is -1 and nothing is
            // assigned.
            int idx = System.Array.FindIndex(hbPos, x => x != null && x.worldBound.Contains(ev.position));
            if (idx >= 0)
            {
                BarSetAt(k, idx);
                RenderSkills();                 // yalnız yetenekler penceresi
            }
        });
    }

    /// <summary>
    /// Opening with true runs Win and forces a rebuild when the window is hidden; when it is
    /// already shown, the normal render skips if nothing in the key changed.
    /// </summary>
    public void OpenClassChange() { if (!Shown("skills")) RenderSkills(true); else RenderSkills(false); }

}
