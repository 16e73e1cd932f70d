/*
 * Nested helper classes for the HUD: custom-drawn ring, arrow and pie elements, map pan, zoom,
 * click-to-walk and search rows, a quantity dialog, and the anvil upgrade flow. Each controller
 * keeps a back-reference to the GameHud (Host or Owner) and calls back into it (View, DrawMap,
 * MapZoom, StartUpgrade, RenderNpc), so shared state such as upBusy, upSel, upRes, mapFind and
 * qtyEl lives on the host and is read and written by several of these classes. The upgrade runs in
 * stages: TryUpgrade may ask for confirmation before StartUpgrade, UpgradeProgress then advances
 * the bar and Finish consumes upRes once it arrives, or gives up after 6 seconds.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KD = KData;

public partial class GameHud : MonoBehaviour {
	// per-frame bar patch state (no UI Toolkit rebuilds in Update)
	partial class Bar { public float Ratio = -1; public void Apply(){ if (Ratio < 0) return; fill.style.width = Ratio * Width; if (ghost != null) ghost.style.width = GhostRatio * Width; } }
	class LvRingEl : VisualElement {
		public float XpRatio;
		public LvRingEl() { pickingMode = PickingMode.Ignore; generateVisualContent += Draw; }
		void Draw(MeshGenerationContext mgc) {
			// Near-zero XP draws nothing rather than a degenerate arc.
			if (XpRatio <= 0.001f) return;
			var p = mgc.painter2D;
			// Radius comes from width alone, so the ring assumes a square element; drawing at r -
			// 1.5 keeps the 3px stroke inside the box.
			float r = layout.width / 2f;
			p.strokeColor = new Color32(246, 220, 156, 255); p.lineWidth = 3f; p.lineCap = LineCap.Butt;
			p.BeginPath();
			// The sweep runs clockwise from the top: XpRatio 0.25 gives -90° to 0°, a quarter
			// ring.
			p.Arc(new Vector2(r, r), r - 1.5f, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(XpRatio)));
			p.Stroke();
		}
	}
	/// <summary>
	/// Draws a fixed upward triangle (tip at y = 2) in roughly a 16px box; the fill comes first and
	/// the stroke after, so the black outline stays on top.
	/// </summary>
	class MmArrow : VisualElement { public MmArrow() { pickingMode = PickingMode.Ignore; generateVisualContent += (m) => { var p = m.painter2D; p.fillColor = Color.white; p.strokeColor = Color.black; p.lineWidth = 1f; p.BeginPath(); p.MoveTo(new Vector2(8f, 2f)); p.LineTo(new Vector2(12.5f, 13f)); p.LineTo(new Vector2(3.5f, 13f)); p.ClosePath(); p.Fill(); p.Stroke(); }; } }
	class BuffPie : VisualElement {
		public float Progress = 1f;
		public BuffPie() { pickingMode = PickingMode.Ignore; generateVisualContent += Draw; }
		void Draw(MeshGenerationContext mgc) {
			// A full buff draws no shade; otherwise the shaded wedge covers the elapsed part:
			// Progress 0.75 sweeps 360 × 0.25 = 90° clockwise from the top.
			if (Progress >= 0.999f) return;
			var pt = mgc.painter2D; float sz = layout.width, sz2 = layout.height;
			var o = new Vector2(sz / 2f, sz2 / 2f);
			pt.fillColor = new Color(0f, 0f, 0f, 0.68f);
			pt.BeginPath(); pt.MoveTo(o);
			// The arc radius is the full width, not half, so the wedge reaches past the box edges
			// and covers its corners.
			pt.Arc(o, sz, Angle.Degrees(-90), Angle.Degrees(-90 + 360 * (1f - Mathf.Clamp01(Progress))));
			pt.ClosePath(); pt.Fill();
		}
	}
	// ---- BUFFS --------------------------------------------------
	class BuffEl { public VisualElement Root, Inner; public BuffPie Pie; public Label Label; public float max, left; }

	// MAP
	sealed class MapController {
		public GameHud Host;
		/// <summary>
		/// Null when no left-button press is in progress; OnPointerMove and OnPointerUp do nothing
		/// while it is null.
		/// </summary>
		public Vector2? from;
		public Vector2 StartCenter;
		public bool dragged;
		public VisualElement LegendRow;
		public Action HideListHandler;
		public Action ZoomInHandler;
		public Action ZoomOutHandler;
		public Action CenterHandler;
		public Action ResetHandler;
		/// <summary>
		/// Wheel up (negative delta) zooms in by 1.25, wheel down by 0.8 = 1/1.25, anchored at the
		/// mouse position.
		/// </summary>
		public void OnWheel(WheelEvent ev) { Host.MapZoom(ev.delta.y < 0 ? 1.25f : 0.8f, ev.localMousePosition); ev.StopPropagation(); }
		public void OnPointerDown(PointerDownEvent ev) {
			if (ev.button != 0) return;
			var m = Host.View();
			// The press point and the centre at press time are kept, so each move is computed from
			// the origin rather than adding up steps.
			from = ev.position; StartCenter = new Vector2(m.CenterX, m.CenterZ); dragged = false;
			// Capture keeps move and up events coming to the map even when the pointer leaves it.
			PointerCaptureHelper.CapturePointer(Host.mapEl, ev.pointerId);
			ev.StopPropagation();
		}
		public void OnPointerMove(PointerMoveEvent ev) {
			if (from == null) return;
			Vector2 dp = (Vector2)ev.position - from.Value;
			// A 4px threshold separates a click from a drag; once passed, dragged stays true until
			// the next press.
			if (dp.magnitude > 4f) dragged = true;
			if (!dragged) return;
			var m = Host.View();
			// Pixel delta becomes world units as dp / mapN × ZoneSize / zoom; e.g. dp.x = 20, mapN
			// = 200, ZoneSize = 1000 and zoom 2 move the centre 50 units. Subtracting makes the
			// map follow the pointer.
			float unitPix = Host.ZoneSize / m.zoom;        // world px per local px *mapN
			m.CenterX = StartCenter.x - dp.x / Host.mapN * unitPix;
			m.CenterZ = StartCenter.y - dp.y / Host.mapN * unitPix;      // local +y is world +z, as in MapPos
			Host.DrawMap();
		}
		public void OnPointerUp(PointerUpEvent ev) {
			if (from == null) return;
			from = null;
			PointerCaptureHelper.ReleasePointer(Host.mapEl, ev.pointerId);
			if (dragged) return;                      // tıklama = yürü hedefi
			// A click converts the release point to world coordinates and walks there only if
			// Game.Walkable accepts it; otherwise it shows a toast and stays put.
			var wp = Host.MapToWorld(Host.mapEl.WorldToLocal(ev.position));
			if (!Host.Game.Walkable(wp.x, wp.y)) { Host.Toast("Oraya yürünemez", "#ff8a7a"); return; }
			KAudio.Instance?.Play("click", 0.5f, 1f, 40f); Host.Game.WalkTo(wp); Host.CloseWindows();
		}
		public void OnFocusIn(FocusInEvent a) { Host.MapFindList(true); }
		public void OnQueryChanged(ChangeEvent<string> a) { Host.MapFindList(true); }
		/// <summary>
		/// Hiding is delayed 150 ms, so a press on a result row can still reach it before the list
		/// disappears.
		/// </summary>
		public void OnFocusOut(FocusOutEvent a) { Host.mapList.schedule.Execute(HideListHandler ?? (HideListHandler = HideList)).StartingIn(150); }
		public void HideList() { UiKit.Show(Host.mapList, false); }
		public void ZoomIn() { Host.MapZoom(1.4f, null); }
		public void ZoomOut() { Host.MapZoom(1f / 1.4f, null); }
		public void CenterOnSelf() {
			var m = Host.View();
			// Zoom is raised to at least 2.5 but never lowered; without a self object, only the
			// redraw happens.
			if (Host.Game.self) { m.zoom = Mathf.Max(m.zoom, 2.5f); m.CenterX = Host.Game.self.x; m.CenterZ = Host.Game.self.z; }
			Host.DrawMap();
		}
		public void ResetView() { var m = Host.View(); m.zoom = 1f; m.CenterX = m.CenterZ = 0f; Host.DrawMap(); }
		/// <summary>
		/// Appends a 10px colour dot, rounded with radius 5 (half its size), followed by a label,
		/// as one row in LegendRow.
		/// </summary>
		public void AddLegend(string col, string t) {
			var kr = Row(LegendRow, Justify.FlexStart);
			kr.style.marginRight = 12;
			var dot = UiKit.Div(null, kr);
			dot.pickingMode = PickingMode.Ignore;
			dot.style.width = dot.style.height = 10;
			dot.style.marginRight = 4;
			dot.style.backgroundColor = KD.Hex(col);
			Border(dot, 0, Color.clear, 5);
			dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius = dot.style.borderBottomLeftRadius = dot.style.borderBottomRightRadius = 5;
			WT(kr, t, 12.744f, 600, null, "nunito");
		}
	}

	// MAP FIND
	sealed class MapFindMenu {
		public string Query;
		public GameHud Owner;
		/// <summary>
		/// An empty query matches every entry; labels are lowercased with Turkish culture rules, so
		/// Query must already be lowercased the same way to match.
		/// </summary>
		public bool MatchesLabel(JObject f) => Query == "" || KD.Str(f["label"], "").ToLower(new System.Globalization.CultureInfo("tr-TR")).Contains(Query);
		/// <summary>
		/// Builds one hoverable result row in mapList; selected rows are drawn gold, and the row's
		/// handlers are held by a MapSearchResult.
		/// </summary>
		public void AddResult(string t, bool sel, Action fn) {
			var res = new MapSearchResult { Parent = this, Selected = sel, OnPick = fn };
			var it = UiKit.Div(null, Owner.mapList.contentContainer);
			res.Row2 = it;
			it.pickingMode = PickingMode.Position; it.style.paddingLeft = 8; it.style.paddingRight = 8;
			it.style.paddingTop = 4; it.style.paddingBottom = 4;
			var l = WT(it, EscapeText(t), 13.806001f, 600, sel ? (Color)new Color32(0xFF, 0xD8, 0x4A, 0xFF) : InkColor, "nunito");
			res.Label = l;
			l.style.whiteSpace = WhiteSpace.NoWrap; l.style.overflow = Overflow.Hidden; l.style.textOverflow = TextOverflow.Ellipsis;
			it.RegisterCallback<PointerEnterEvent>(res.OnEnter);
			it.RegisterCallback<PointerLeaveEvent>(res.OnLeave);
			it.RegisterCallback<PointerDownEvent>(res.OnPointerPick);
			it.RegisterCallback<ClickEvent>(res.OnClickPick);
		}
		public void ClearFind() { Owner.mapFind = null; Owner.mapQ.SetValueWithoutNotify(""); }
	}
	sealed class MapSearchResult {
		public VisualElement Row2;
		public Label Label;
		public bool Selected;
		public Action OnPick;
		public MapFindMenu Parent;
		public void OnEnter(PointerEnterEvent a) { Row2.style.backgroundColor = Rgba(217, 181, 106, 0.2f); Label.style.color = GoldHighlight; }
		/// <summary>
		/// Leaving restores gold for the selected row and the ink colour otherwise.
		/// </summary>
		public void OnLeave(PointerLeaveEvent a) { Row2.style.backgroundColor = Color.clear; Label.style.color = Selected ? (Color)new Color32(0xFF, 0xD8, 0x4A, 0xFF) : InkColor; }
		/// <summary>
		/// Runs the pick callback, then hides the list, blurs the query field and redraws the map.
		/// </summary>
		public void Pick() { OnPick(); UiKit.Show(Parent.Owner.mapList, false); Parent.Owner.mapQ.Blur(); Parent.Owner.DrawMap(); }
		public void OnPointerPick(PointerDownEvent ev) { ev.StopPropagation(); Pick(); }
		public void OnClickPick(ClickEvent a) { Pick(); }
	}
	sealed class MapFindEntry {
		public JObject Find;
		public MapFindMenu Owner;
		/// <summary>
		/// Sets the host's active find and shows its label without notifying, so OnQueryChanged
		/// does not reopen the list.
		/// </summary>
		public void Apply2() { Owner.Owner.mapFind = Find; Owner.Owner.mapQ.SetValueWithoutNotify(KD.Str(Find["label"], "")); }
	}

	// QUANTITY MODAL
	sealed class QtyDialogState {
		public TextField Field;
		public int max;
		public long? each;
		public long limit;
		public Label Total;
		public Label err;
		public GameHud Owner;
		public VisualElement OkButton;
		public VisualElement Overlay;
		public Action<int> OnOk;
		/// <summary>
		/// Non-numeric input counts as 1, and the result is clamped to [1, max]: "abc" → 1, and
		/// "99" with max 10 → 10.
		/// </summary>
		public int ReadCount() { int v; return Mathf.Clamp((int.TryParse(Field.value, out v)? v : 1), 1, max); }
		public void Refresh() {
			// Without a unit price, no total is shown and the OK button is left as it is.
			if (each == null) return;
			// The product is a long; e.g. 3 × 250 = 750 against a limit of 700 turns the total
			// red, disables OK and shows the error.
			long t = ReadCount() * each.Value;
			bool over = t > limit;
			Total.text = "Toplam: <color=" + ((over)? "#ff6a5a" : "#ffd84a") + "><b>" + GameHud.FormatNumber(t) + " " + Owner.Cur + "</b></color>";
			OkButton.SetEnabled(!over);
			err.text = (over? ("Yeterli " + Owner.Cur + " yok.") : "");
		}
		public void Decrement() { Field.value = Mathf.Clamp(ReadCount() - 1, 1, max).ToString(); Refresh(); }
		public void Increment() { Field.value = Mathf.Clamp(ReadCount() + 1, 1, max).ToString(); Refresh(); }
		public void SetMax() { Field.value = max.ToString(); Refresh(); }
		/// <summary>
		/// The host reference is cleared only if it still points at this overlay, so a newer dialog
		/// stays tracked.
		/// </summary>
		public void Close2() { Overlay.RemoveFromHierarchy(); if (Owner.qtyEl == Overlay) Owner.qtyEl = null; }
		public void Confirm() {
			// Enter reaches Confirm directly, so the disabled state is checked here too; the count
			// is read before the overlay is removed and OnOk runs last.
			if (!OkButton.enabledSelf) return;
			int q = ReadCount();
			Close2();
			OnOk(q);
		}
		public void OnFieldChanged(ChangeEvent<string> a) { Refresh(); }
		public void OnFieldFocusOut(FocusOutEvent a) { Field.value = ReadCount().ToString(); Refresh(); }
		public void OnKeyDown(KeyDownEvent ev) {
			if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) { Confirm(); ev.StopPropagation(); }
			else if (ev.keyCode == KeyCode.Escape) { Close2(); ev.StopPropagation(); }
		}
		/// <summary>
		/// Only a press on the backdrop itself closes the dialog; presses inside the dialog target
		/// its children.
		/// </summary>
		public void OnOverlayPointerDown(PointerDownEvent ev) { if (ev.target == Overlay) Close2(); }
		public void FocusField() { Field.Focus(); Field.SelectAll(); }
	}
	// =====================================================
	sealed class AnvilController {
		public GameHud Host;
		public VisualElement barF;
		public VisualElement anvil;
		public Action OnConfirm;
		public void SetBless(bool v) { Host.useBless = v; }
		public void TryUpgrade() {
			JObject item = Host.UpItem(Host.upSel);
			// Does nothing with no selected item or while an upgrade is running.
			if (item == null || Host.upBusy) {
				return;
			}
			int plus = (int)KD.Num(item["plus"], 0f);
			// Targets of +5 and above (plus ≥ 4) without blessing need confirmation first, because
			// a failure can burn the item.
			if (plus >= 4 && !Host.useBless) {
				Host.Ask(string.Format("<b>{0}</b> +{1} için ateşe verilsin mi?\n<color=#ff8a6a>Başarısız olursa eşya YANAR.</color>", EscapeText(ItemName(item)), plus + 1), new Action(RunUpgrade));
				return;
			}
			Host.StartUpgrade(barF, anvil);
		}
		public void RunUpgrade() { Host.StartUpgrade(barF, anvil); }
		public void SetSkip(bool v) { Host.upSkip = v; }
	}
	sealed class NpcSelector {
		public string ItemKey;
		public AnvilController Owner;
		public void OnPointerDown(PointerDownEvent ev) {
			// Left button only, and ignored mid-upgrade so the selection cannot change under a
			// running attempt.
			if (ev.button != 0 || Owner.Host.upBusy) {
				return;
			}
			Owner.Host.upSel = ItemKey;
			Owner.Host.upLastKind = null;
			KAudio.Instance?.Play("select", 0.5f, 1f, 40f);
			Owner.Host.RenderNpc(false);
			ev.StopPropagation();
		}
	}
	sealed class RepairAction {
		public string ItemKey;
		public AnvilController Owner;
		public void Repair() {
			KAudio.Instance?.Play("anvil", 0.8f, 1f, 40f);
			Owner.Host.Game.Send("repair", new object[] { "loc", ItemKey });
		}
	}
	sealed class UpgradeProgress {
		public VisualElement AnvilElement;
		public VisualElement barF;
		public GameHud Host;
		public float revealAt;
		public Action HitAction;
		public void Hit() { AnvilElement.AddToClassList("hit"); }
		public void UpdateBar() {
			if (barF != null && Host.upBusy) {
				// The bar fills over 2.4 seconds of unscaled time, counted from upStartTime.
				UiKit.SetBar(barF, Mathf.Clamp01((Time.unscaledTime - Host.upStartTime) / 2.4f));
			}
		}
		public bool IsDone() {
			// Finished when not busy, or once the bar has left its panel.
			if (Host.upBusy) return barF?.panel == null;
			return true;
		}
		public void Finish() {
			// The outcome is held back until revealAt seconds have passed; with no response after
			// 6 seconds the busy state is dropped and the panel redrawn.
			if (!Host.upBusy || Time.unscaledTime - Host.upStartTime < revealAt) return;
			if (Host.upRes == null) {
				if (Time.unscaledTime - Host.upStartTime > 6f) {
					Host.upBusy = false;
					Host.RenderNpc(true);
				}
				return;
			}
			// The response is cleared on read, so each result is applied only once.
			JObject res = Host.upRes;
			Host.upRes = null;
			Host.upBusy = false;
			bool ok = KD.Bool(res["ok"]);
			bool burned = KD.Bool(res["burned"]);
			Host.upLastKind = ok ? "ok" : burned ? "burn" : "fail";
			Host.upLastText = ok ? string.Format("+{0} BAŞARILI!", KD.Num(res["plus"], 0f)) : burned ? "YANDI!" : "BAŞARISIZ";
			// A burned item is gone, so the selection is cleared.
			if (burned) Host.upSel = null;
			string name = KD.Str(res["name"], "");
			if (ok) {
				KAudio.Instance?.Play("upgrade_ok", 1f, 1f, 40f);
			} else if (burned) {
				KAudio.Instance?.Play("upgrade_fail", 1f, 1f, 40f);
				KAudio.Instance?.Play("burn", 1f, 1f, 40f);
			} else {
				KAudio.Instance?.Play("upgrade_fail", 1f, 1f, 40f);
			}
			Host.Sys(burned ? ("Demirci başaramadı ve " + name + " ateşte yandı.") : ok ? string.Format("{0} +{1} oldu.", name, KD.Num(res["plus"], 0f)) : "Demirci başaramadı; parşömen ve Gümüş harcandı.");
			Host.RenderNpc(true);
		}
		public bool CanStart() { return !Host.upBusy; }
	}
	sealed class AnvilHit {
		public float Volume;
		public UpgradeProgress Owner;
		public void PlayHit() {
			KAudio.Instance?.Play("anvil", Volume * 0.85f, 1f, 40f);
			// The "hit" class is removed now and added back 16 ms later, so removal and re-adding
			// land in separate updates instead of cancelling within one; the delegate is cached on
			// the owner.
			Owner.AnvilElement?.RemoveFromClassList("hit");
			VisualElement an = Owner.AnvilElement;
			if (an == null) {
				return;
			}
			an.schedule.Execute(Owner.HitAction ?? (Owner.HitAction = delegate() { Owner.AnvilElement.AddToClassList("hit"); })).StartingIn(16L);
		}
	}
}
