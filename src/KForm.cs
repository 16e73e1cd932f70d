using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

// Form controls. Native HTML vocabulary; the behaviour behind it is KDom-
// style. Input/textarea wrap a visual TextField (placeholder, password
// toggle, native caret and selection at zero cost) whose events are
// translated into DOM events on the host element. Checkbox/radio/ range/
// select are built directly. Anything unknown falls back to a wrapped
// TextField.
//
// Select has exactly one dropdown: a portal panel anchored under the
// control, and only one select can be open at a time.
public static class KForm {
  class Field {
    public TextField TextInput;
    public string type;
    public string focusVal; // value when the field gained focus
    public float max = 100f, min, step = 1f, val; // range
    public DomElement fill, thumb, track;
    public List<(string v, string t, bool dis)> opts; // select
    public int SelectedIndex2;
    public KText label;
    public DomElement arrow;
  }
  static Dictionary<DomElement, Field> fields = new Dictionary<DomElement, Field>();

  static DomElement dd, ddOwner; // the select's open panel

  public static void Init(DomElement e) {
    switch (e.tag) {
      case "input":
        InitInput(e);
        break;
      case "textarea":
        InitText(e, true);
        break;
      case "select":
        InitSelect(e);
        break;
      case "label":
        KDom.AddEventHandler(e, "click", ev => LabelClick(e, ev), false);
        break;
      // A <button type="submit"> submits the form it lives in, as in HTML.
      case "button":
        KDom.AddEventHandler(e, "click", ev => {
          string t = e.Attr("type") ?? "submit";
          if (t == "submit") {
            DomElement f = KDom.Closest(e, "form");
            // A click handler that called preventDefault suppresses the submit. A button with no
            // type attribute counts as a submit button.
            if (f != null && !ev.defaultPrevented) KDom.Fire(f, "submit");
          }
        }, false);
        break;
    }
  }

  // ---- input (by type) ---------------------------------------------------

  static void InitInput(DomElement e) {
    string type = (e.Attr("type") ?? "text").ToLowerInvariant();
    switch (type) {
      case "checkbox":
      case "radio":
        var f = new Field { type = type };
        fields[e] = f;
        e.focusable = true;
        if (e.Attr("checked") != null) e.AddToClassList("k-checked");
        e.EnableInClassList("k-unchecked", !e.ClassListContains("k-checked"));
        KDom.AddEventHandler(e, "click", ev => {
          if (!e.enabledSelf) return;
          Toggle(e);
        }, false);
        return;
      case "range":
        InitRange(e);
        return;
      case "hidden":
      case "file":
        // Not visual fields of their own: the value attribute alone
        // carries the value.
        e.style.display = DisplayStyle.None;
        fields[e] = new Field { type = type };
        return;
      default:
        InitText(e, false); // text/search/email/url/tel/number/date/time/password
        return;
    }
  }

  static void InitText(DomElement e, bool multi) {
    string type = multi ? "textarea" : (e.Attr("type") ?? "text").ToLowerInvariant();
    var tf = new TextField { multiline = multi };
    tf.isDelayed = false; // value applies per keystroke
    tf.AddToClassList("k-field");
    tf.isPasswordField = type == "password";
    int ml;
    if (int.TryParse(e.Attr("maxlength") ?? "", out ml)) tf.maxLength = ml;
    string ph = e.Attr("placeholder");
    if (!string.IsNullOrEmpty(ph)) tf.textEdition.placeholder = ph;
    tf.value = e.Attr("value") ?? "";
    // A focused field must keep the text already there: by default every
    // mouse action made Unity select ALL of the text, and the first
    // keystroke then replaced it. With these off, a click selects nothing
    // and places the caret at the point, and new input leaves untouched
    // text alone.
    tf.selectAllOnFocus = false;
    tf.selectAllOnMouseUp = false;
    if (multi) {
      tf.verticalScrollerVisibility = ScrollerVisibility.Auto;
      tf.style.whiteSpace = WhiteSpace.Normal;
    }
    e.hierarchy.Add(tf);
    var f = new Field { TextInput = tf, type = type };
    fields[e] = f;
    tf.RegisterValueChangedCallback(ev => {
      KDom.Fire(e, "input");
    });
    // Focus tracking for `change`.
    tf.RegisterCallback<FocusInEvent>(_ => {
      KDom.focus = tf;
      f.focusVal = tf.value;
      e.AddToClassList("k-focus");
    });
    tf.RegisterCallback<FocusOutEvent>(_ => {
      // Focus is cleared only if it still points at this field, so a newer focus set elsewhere is
      // kept.
      if (KDom.focus == tf) KDom.focus = null;
      e.RemoveFromClassList("k-focus");
      // Change fires only if the text differs from its value at focus-in, so typing and undoing
      // raises no change.
      if (tf.value != f.focusVal) KDom.Fire(e, "change");
    });
    // Enter inside a single-line input submits its form.
    tf.RegisterCallback<KeyDownEvent>(ev => {
      if (!multi && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)) {
        DomElement form = KDom.Closest(e, "form");
        if (form != null) {
          KDom.Fire(form, "submit");
          // Stops Enter from reaching other handlers once it has been used to submit. Without an
          // enclosing form, the key passes through.
          ev.StopPropagation();
        }
      }
    }, TrickleDown.TrickleDown);
    // autofocus: focus when the element enters a panel.
    if (e.Attr("autofocus") != null)
      e.RegisterCallback<AttachToPanelEvent>(_ =>
        e.schedule.Execute(() => tf.Focus()).StartingIn(50), TrickleDown.NoTrickleDown);
    if (e.Attr("disabled") != null) tf.SetEnabled(false);
    if (e.Attr("readonly") != null) tf.isReadOnly = true;
  }

  // ---- range -------------------------------------------------------------

  static void InitRange(DomElement e) {
    var f = new Field { type = "range" };
    // A min that fails to parse is left at 0 by TryParse. A bad max or step is reset to the HTML
    // defaults of 100 and 1.
    float.TryParse(e.Attr("min") ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture, out f.min);
    if (!float.TryParse(e.Attr("max") ?? "100", NumberStyles.Float, CultureInfo.InvariantCulture, out f.max))
      f.max = 100;
    if (!float.TryParse(e.Attr("step") ?? "1", NumberStyles.Float, CultureInfo.InvariantCulture, out f.step))
      f.step = 1;
    string v = e.Attr("value");
    // With no value attribute, the slider starts at the midpoint of the range. For example, min 0
    // and max 100 give 50.
    if (v == null) v = ((f.min + f.max) / 2f).ToString(CultureInfo.InvariantCulture);
    float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f.val);
    e.AddToClassList("k-slider");
    // pseudo elements: the pointer lands on the slider itself and the
    // thumb is positioned from that.
    f.track = KDom.Create("div", "k-slider-track");
    f.track.pseudo = true;
    f.fill = KDom.Create("div", "k-slider-fill");
    f.fill.pseudo = true;
    f.thumb = KDom.Create("div", "k-slider-thumb");
    f.thumb.pseudo = true;
    e.hierarchy.Add(f.track);
    f.track.hierarchy.Add(f.fill);
    e.hierarchy.Add(f.thumb);
    fields[e] = f;

    bool drag = false;
    e.RegisterCallback<PointerDownEvent>(ev => {
      if (ev.button != 0) return;
      drag = true;
      // Capturing the pointer keeps move and up events arriving after the pointer leaves the
      // slider, so a drag always ends with change.
      PointerCaptureHelper.CapturePointer(e, ev.pointerId);
      DragTo(ev.localPosition.x);
      ev.StopPropagation();
    });
    // The drag flag is shared by these handlers through the closure. Moves without a prior
    // left-button press are ignored.
    e.RegisterCallback<PointerMoveEvent>(ev => { if (drag) DragTo(ev.localPosition.x); });
    e.RegisterCallback<PointerUpEvent>(ev => {
      if (!drag) return;
      drag = false;
      PointerCaptureHelper.ReleasePointer(e, ev.pointerId);
      // Change fires once per drag, on release, even when the value ended where it started.
      KDom.Fire(e, "change");
    });
    // Reposition once there is a size to position against.
    e.RegisterCallback<GeometryChangedEvent>(a => PlaceRange(e));
    void DragTo(float x) {
      float w = e.layout.width;
      if (w <= 0) return;
      // The pointer x is mapped onto the track inset 7px at each end, so x=7 gives frac 0 and
      // x=w-7 gives 1. The Max(1, ...) keeps the divisor positive when the slider is narrower than
      // 14px.
      float frac = Mathf.Clamp01((x - 7) / Mathf.Max(1, w - 14));
      float nv = f.min + frac * (f.max - f.min);
      // Snaps to whole steps counted from min, not from zero. For example, min 3, step 5 and raw
      // value 9.4 round to 8 (3 + 1*5). A step of zero or less leaves the value continuous.
      if (f.step > 0) nv = Mathf.Round((nv - f.min) / f.step) * f.step + f.min;
      // Rounding can push the value past max when the range is not a whole number of steps, so the
      // value is clamped again after snapping.
      nv = Mathf.Clamp(nv, f.min, f.max);
      // Input fires only when the snapped value actually moves, so dragging within one step raises
      // no events.
      if (!Mathf.Approximately(nv, f.val)) {
        f.val = nv;
        PlaceRange(e);
        KDom.Fire(e, "input");
      }
    }
  }

  // The thumb rides 7px each side of the track ends, fill up to it.
  static void PlaceRange(DomElement e) {
    Field f = fields[e];
    float w = e.layout.width;
    // Before the first layout pass the width is NaN. The GeometryChangedEvent handler places the
    // thumb again once a size exists.
    if (float.IsNaN(w)) return;
    // An empty or inverted range (max <= min) pins the thumb at the start instead of dividing by
    // zero or a negative span.
    float frac = f.max > f.min ? (f.val - f.min) / (f.max - f.min) : 0;
    // The thumb uses the same 7px inset as DragTo, so a value placed here lands where the pointer
    // would have produced it.
    f.thumb.style.left = 7 + frac * Mathf.Max(0, w - 14);
    f.fill.style.width = new Length(frac * 100, LengthUnit.Percent);
  }

  // ---- select ------------------------------------------------------------

  static void InitSelect(DomElement e) {
    var f = new Field { type = "select", opts = new List<(string, string, bool)>() };
    fields[e] = f;
    e.focusable = true;
    f.label = new KText { raw = "" };
    f.label.AddToClassList("k-select-value");
    e.hierarchy.Add(f.label);
    KDom.AddEventHandler(e, "mousedown", ev => {
      if (ev.button != 0 || !e.enabledSelf) return;
      ev.StopPropagation();
      OpenDropdown(e);
    }, false);
  }

  // Rebuilds the options of a select from its child nodes.
  public static void SetOptions(DomElement e, List<HNode> kids) {
    Field f;
    if (!fields.TryGetValue(e, out f)) return;
    f.opts.Clear();
    // Resets to the first option. An option with the selected attribute overrides this, and when
    // several carry it, the last one wins.
    f.SelectedIndex2 = 0;
    if (kids != null) {
      foreach (var c in kids) {
        if (c.tag == "optgroup" && c.kids != null) {
          foreach (var o in c.kids) AddOpt(f, o);
        } else AddOpt(f, c);
      }
    }
    ShowSel(e, f);
  }

  static void AddOpt(Field f, HNode o) {
    if (o.tag != "option") return;
    string text = "";
    // Only text nodes (tag null) directly under the option make up its label. Markup inside the
    // option adds nothing.
    if (o.kids != null) foreach (var k in o.kids) if (k.tag == null) text += k.text;
    text = text.Trim();
    // An option without a value attribute uses its trimmed text as its value.
    string v = o.Attr("value") ?? text;
    if (o.Attr("selected") != null) f.SelectedIndex2 = f.opts.Count;
    f.opts.Add((v, text, o.Attr("disabled") != null));
  }

  static void ShowSel(DomElement e, Field f) {
    f.label.raw = (f.SelectedIndex2 >= 0 && f.SelectedIndex2 < f.opts.Count) ? f.opts[f.SelectedIndex2].t : "";
    KStyle.TextChanged(f.label);
  }

  static void OpenDropdown(DomElement sel) {
    // The select's own click toggles its panel closed again. Only the one
    // select is ever open.
    if (ddOwner == sel) {
      CloseDropdown();
      return;
    }
    CloseDropdown();
    var f = fields[sel];
    ddOwner = sel;
    dd = KDom.Create("div", "kz-dd");
    for (int i = 0; i < f.opts.Count; i++) {
      // The loop variable is copied so that each handler keeps its own index.
      int idx = i;
      var o = KDom.Create("div", i == f.SelectedIndex2 ? "sel" : null);
      KDom.SetText(o, f.opts[i].t);
      if (f.opts[i].dis) o.SetEnabled(false);
      // The pointer down is stopped here so it does not reach handlers further up while an option
      // is being picked. Disabled options swallow the press but pick nothing.
      o.RegisterCallback<PointerDownEvent>(ev => {
        ev.StopPropagation();
        if (f.opts[idx].dis) return;
        Pick(sel, idx);
      });
      dd.Add(o);
    }
    KDom.Append(KDom.Root, dd);
    dd.style.position = Position.Absolute;
    Rect b = sel.worldBound;
    dd.style.minWidth = b.width;
    dd.style.left = b.xMin;
    dd.style.top = b.yMax + 2;
    // Flip upwards when there is no room below.
    dd.schedule.Execute(() => {
      if (dd == null) return;
      float h = dd.layout.height;
      float room = KDom.ScreenH - b.yMax - 6;
      // Shifts the panel left so its right edge stays at least 6px inside the screen.
      dd.style.left = Mathf.Min(b.xMin, KDom.ScreenW - dd.layout.width - 6);
      // The panel opens upward only when it does not fit below and there is more room above than
      // below. The Max(6, ...) keeps it 6px from the top edge.
      dd.style.top = h > room && b.yMin > room ? Mathf.Max(6, b.yMin - h - 2) : b.yMax + 2;
    });
    dd.BringToFront();
  }

  public static void CloseDropdown() {
    if (dd != null) dd.RemoveFromHierarchy();
    dd = null;
    ddOwner = null;
  }

  // True when the picked element lies inside the open dropdown.
  public static bool DropdownOpen(VisualElement picked) {
    return dd != null && picked != null && KDom.Contains(dd, picked);
  }

  static void Pick(DomElement sel, int i) {
    Field f = fields[sel];
    // Re-picking the option that is already selected only closes the panel and fires no events.
    if (f.SelectedIndex2 != i) {
      f.SelectedIndex2 = i;
      ShowSel(sel, f);
      KDom.Fire(sel, "input");
      KDom.Fire(sel, "change");
    }
    CloseDropdown();
  }

  public static void AddOption(DomElement sel, string value, string text) {
    Field f;
    if (!fields.TryGetValue(sel, out f)) return;
    f.opts.Add((value, text, false));
    ShowSel(sel, f);
  }
  public static int SelectedIndex(DomElement sel) {
    Field f;
    return fields.TryGetValue(sel, out f) ? f.SelectedIndex2 : -1;
  }
  public static void SetSelectedIndex(DomElement sel, int i) {
    Field f;
    if (!fields.TryGetValue(sel, out f)) return;
    // Clamping allows -1, which shows an empty label and gives an empty value.
    f.SelectedIndex2 = Mathf.Clamp(i, -1, f.opts.Count - 1);
    ShowSel(sel, f);
  }

  // ---- value access (KDom.Val) -------------------------------------------

  public static string GetValue(DomElement e) {
    Field f;
    // Elements this class never initialised report their value attribute.
    if (!fields.TryGetValue(e, out f)) return e.Attr("value") ?? "";
    switch (f.type) {
      case "select": return (f.SelectedIndex2 >= 0 && f.SelectedIndex2 < f.opts.Count) ? f.opts[f.SelectedIndex2].v : "";
      case "checkbox":
      // Checkbox and radio report "on" without a value attribute, as in HTML. The checked state is
      // read through Checked.
      case "radio": return e.Attr("value") ?? "on";
      case "hidden":
      case "file": return e.Attr("value") ?? "";
      case "range": return f.val.ToString(CultureInfo.InvariantCulture);
      default: return (f.TextInput != null ? f.TextInput.value : null) ?? "";
    }
  }

  // Sets the value without firing `input`.
  public static void SetValue(DomElement e, string v) {
    Field f;
    if (!fields.TryGetValue(e, out f)) return;
    if (v == null) v = "";
    switch (f.type) {
      case "select":
        // A value that matches no option leaves the current selection unchanged.
        int idx = f.opts.FindIndex(o => o.v == v);
        if (idx >= 0) { f.SelectedIndex2 = idx; ShowSel(e, f); }
        break;
      case "range":
        // An unparsable value sets the slider to 0, because TryParse writes 0 on failure.
        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f.val);
        PlaceRange(e);
        break;
      case "hidden":
      case "file":
        KDom.SetAttr(e, "value", v);
        break;
      default:
        if (f.TextInput != null) f.TextInput.SetValueWithoutNotify(v);
        break;
    }
  }
  public static float GetNumber(DomElement e) {
    float v;
    // Commas become dots, so "1,5" reads as 1.5. Anything unparsable returns 0.
    float.TryParse(GetValue(e).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    return v;
  }
  public static bool Checked(DomElement e) { return e.ClassListContains("k-checked"); }
  public static void SetChecked(DomElement e, bool on) {
    e.EnableInClassList("k-checked", on);
    e.EnableInClassList("k-unchecked", !on);
    // Same-element class swap outside the transition machinery.
    KStyle.ClassChanged(e, "k-checked");
  }
  // Radios in a group share `name`; checking one clears the others.
  static void Toggle(DomElement e) {
    Field f;
    string type = fields.TryGetValue(e, out f) ? f.type : "checkbox";
    if (type == "radio") {
      // Clicking a radio that is already checked does nothing and fires no events, as in HTML.
      if (Checked(e)) return;
      string name = e.Attr("name");
      if (name != null) {
        // Clears every input with this name anywhere under the root, including the clicked one,
        // which is checked again right after. Radios without a name act alone.
        foreach (var other in KDom.QuerySelectorAll(KDom.Root, "input[name=\"" + name + "\"]"))
          SetChecked(other, false);
      }
      SetChecked(e, true);
    } else {
      SetChecked(e, !Checked(e));
    }
    KDom.Fire(e, "input");
    KDom.Fire(e, "change");
  }

  // <label> wrapping a control: a click on the label (not on the control
  // itself) goes to the control.
  static void LabelClick(DomElement label, DomEvent ev) {
    DomElement t = ev.Target;
    // Clicks that land on the input itself are left to the input's own handler, so the control is
    // not toggled twice.
    if (t != null && t.tag == "input") return;
    DomElement c = KDom.QuerySelector(label, "input[type=checkbox], input[type=radio]");
    if (c != null && c.enabledSelf) { Toggle(c); return; }
    DomElement f = KDom.QuerySelector(label, "input, textarea");
    if (f != null) Focus(f);
  }

  // Forwarded from KDom so callers do not need to know the structure.
  public static void SetPlaceholder(DomElement e, string ph) {
    Field f;
    if (fields.TryGetValue(e, out f) && f.TextInput != null) f.TextInput.textEdition.placeholder = ph;
  }
  public static void SetPassword(DomElement e, bool pw) {
    Field f;
    if (fields.TryGetValue(e, out f) && f.TextInput != null) f.TextInput.isPasswordField = pw;
  }
  public static void Focus(DomElement e) {
    Field f;
    if (fields.TryGetValue(e, out f) && f.TextInput != null) {
      f.TextInput.Focus();
      // Puts the caret at the end with nothing selected, so focusing from a label or the eye
      // toggle does not select the text.
      int end = f.TextInput.value.Length;
      f.TextInput.SelectRange(end, end);
    } else e.Focus();
  }
  public static void Blur(DomElement e) {
    Field f;
    if (fields.TryGetValue(e, out f) && f.TextInput != null) f.TextInput.Blur();
    else e.Blur();
  }
  public static void Select(DomElement e) {
    Field f;
    if (fields.TryGetValue(e, out f) && f.TextInput != null) {
      f.TextInput.Focus();
      f.TextInput.SelectAll();
    }
  }
  // The inner TextField of an input/textarea.
  public static TextField TextFieldOf(DomElement e) {
    Field f;
    return fields.TryGetValue(e, out f) ? f.TextInput : null;
  }

  // ---- password toggle ---------------------------------------------------

  const string EYE_OPEN = "<svg viewBox=\"0 0 24 24\" width=\"18\" height=\"18\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
    "<path d=\"M1.5 12S5.5 4.5 12 4.5 22.5 12 22.5 12 18.5 19.5 12 19.5 1.5 12 1.5 12z\"/><circle cx=\"12\" cy=\"12\" r=\"3.2\"/></svg>";
  const string EYE_OFF = "<svg viewBox=\"0 0 24 24\" width=\"18\" height=\"18\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" +
    "<path d=\"M10.6 5.1A10.4 10.4 0 0 1 12 4.5c6.5 0 10.5 7.5 10.5 7.5a18 18 0 0 1-3.1 4.1M6.6 6.6C3.4 8.6 1.5 12 1.5 12s4 7.5 10.5 7.5a9.7 9.7 0 0 0 5.4-1.6M9.9 9.9a3 3 0 0 0 4.2 4.2\"/>" +
    "<path d=\"M2.5 2.5l19 19\"/></svg>";

  public static void PasswordEyes(VisualElement root) {
    // The data-eye marker makes repeated calls skip inputs that are already wrapped.
    foreach (DomElement inp in KDom.QuerySelectorAll(root, "input[type=\"password\"]:not([data-eye])")) {
      KDom.SetAttr(inp, "data-eye", "1");
      // Wrap the input so the eye sits inside the input's own box at the
      // right edge.
      if (KDom.ParentEl(inp) != null) {
        DomElement wrap = KDom.Create("span", "pw-wrap");
        VisualElement par = inp.hierarchy.parent;
        // The wrapper takes the input's place at the same index, so sibling order is kept.
        int at = par.IndexOf(inp);
        par.Insert(at, wrap);
        inp.RemoveFromHierarchy();
        wrap.Add(inp);
        DomElement eye = KDom.Create("button", "pw-eye");
        KDom.SetAttr(eye, "type", "button");
        KDom.SetHtml(eye, EYE_OPEN);
        eye.tooltip = "Şifreyi göster";
        eye.focusable = false; // never steals focus from the input
        bool shown = false;
        KDom.AddEventHandler(eye, "click", _ => {
          shown = !shown;
          SetPassword(inp, !shown);
          KDom.Toggle(eye, "on", shown);
          KDom.SetHtml(eye, shown ? EYE_OFF : EYE_OPEN);
          eye.tooltip = shown ? "Şifreyi gizle" : "Şifreyi göster";
          Focus(inp);
        }, false);
        wrap.Add(eye);
        KDom.Changed(wrap);
      }
    }
  }
}
