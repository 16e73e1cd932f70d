/*
 * Drives three parts of the HUD: a blinking durability warning, a portrait camera that renders the
 * player's own entity into face and body textures, and a zoomable, draggable zone map with search,
 * legend and place names. The map keeps one view state per zone in mapViews. View() re-clamps zoom
 * and centre every time it is read, and MapPos/MapToWorld convert between world X/Z and pixels of
 * the mapN-sized square. OpenMap must build the map elements before DrawMap does any work.
 * PortraitEnd releases what PortraitTick creates lazily on its first run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

public partial class GameHud
{
    /// <summary>
    /// The label is built once, on the first call with both root and sysBox present; later calls
    /// only change its text and visibility. An empty names string blanks and hides it, but the
    /// label and its blink schedule stay alive.
    /// </summary>
    void DurWarn(string names)
    {
        if (root == null || sysBox == null) return;
        if (durWarn == null)
        {
            durWarn = UiKit.Txt("", "h-durwarn2", sysBox, "nunito", 600);
            durWarn.pickingMode = PickingMode.Position;
            durWarn.style.position = Position.Absolute;
            durWarn.style.right = 0f;
            // The offset from the syslog rect is read only at creation, so the label sits 4 px
            // above the log's size at that moment.
            durWarn.style.bottom = GetWebRect(".syslog", 0).height + 4f;
            durWarn.style.maxWidth = GetWebRect(".syslog", 0).width;
            durWarn.tooltip = "Demircide tamir ettir";
            // Toggles opacity every 100 ms on a one-second cycle: unscaledTime 3.2 gives 1, 3.7
            // gives 0.35. Unscaled time keeps it blinking even when the game's timeScale is zero.
            durWarn.schedule.Execute(() =>
                durWarn.style.opacity = Time.unscaledTime % 1f < 0.5f ? 1f : 0.35f)
                .Every(100);
        }
        durWarn.text = names.Length > 0 ? "Dayanıklılığı bitti: " + names + " — demircide tamir ettir." : "";
        UiKit.Show(durWarn, names.Length > 0);
    }

    // ================================================= KARAKTER "PORTRESİ" (yalnız kendi karakterin)
    void PortraitTick()
    {
        Entity e = Game.self;
        if (!e || faceI == null) return;
        // Portrait renders are throttled to one per 0.1 s of unscaled time.
        if (Time.unscaledTime - lastPortraitTime < 0.1f) return; // ≈10 kare/sn yeter
        lastPortraitTime = Time.unscaledTime;
        // First run: the camera stays disabled and is rendered by hand. It clears to transparent
        // and culls everything except PORTRAIT_LAYER, so only the character appears.
        if (!porCam)
        {
            var go = new GameObject("portre_kamera");
            porCam = go.AddComponent<Camera>();
            porCam.enabled = false;                 // el ile, hep bir kare çekiyoruz
            porCam.clearFlags = CameraClearFlags.SolidColor;
            porCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            porCam.cullingMask = 1 << PORTRAIT_LAYER;
            porCam.nearClipPlane = 0.05f; porCam.farClipPlane = 50f;
            porCam.fieldOfView = 24f;
            porCam.allowHDR = false; porCam.allowMSAA = true;
            // Face 192×192 and body 320×400, both with a 24-bit depth buffer and 4× MSAA.
            faceRT = new RenderTexture(192, 192, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "portre_yuz" };
            bodyRT = new RenderTexture(320, 400, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "portre_boy" };
            // Portresi çekerken yalnız KENDİ katmanını aydınlatan bir ışık.
            var lgo = new GameObject("portre_isik");
            porLight = lgo.AddComponent<Light>();
            porLight.type = LightType.Directional;
            porLight.intensity = 0.75f;
            porLight.color = new Color(1f, 0.93f, 0.82f);
            porLight.cullingMask = 1 << PORTRAIT_LAYER;
            porLight.shadows = LightShadows.None;
            porLight.enabled = false;
            // Parented to the camera, so it follows it and is destroyed with it. It is only
            // enabled around the Render calls below.
            porLight.transform.SetParent(go.transform, false);
            faceI.image = faceRT;
            faceI.scaleMode = ScaleMode.ScaleAndCrop;
            faceI.AddToClassList("por");
        }
        // Moves every child transform, inactive ones included, onto the portrait layer. This runs
        // when the self entity changes and again at least once per second, so objects attached
        // later are picked up within a second.
        if (porSelf != e || Time.unscaledTime - porLayerAt > 1f)
        {
            porSelf = e;
            porLayerAt = Time.unscaledTime;
            foreach (var t in e.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = PORTRAIT_LAYER;
        }
        // Bounds come only from enabled mesh or skinned-mesh renderers. With none, the tick
        // returns before anything is rendered.
        var rends = e.GetComponentsInChildren<Renderer>();
        if (rends.Length == 0) return;
        var b = default(Bounds); bool first = false;
        foreach (var r in rends)
        {
            if (!r.enabled || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
            if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
        }
        if (!first) return;
        Vector3 f = e.transform.forward; f.y = 0f;
        // Forward is flattened to the ground. If it is nearly vertical (squared length under
        // 0.01), world forward is used instead.
        if (f.sqrMagnitude < 0.01f) f = Vector3.forward; else f.Normalize();
        Vector3 rgt = Vector3.Cross(Vector3.up, f); // kameranın gittiği yan
        // h is never below 0.5, so a tiny or empty bounds box still gives a usable framing
        // distance.
        float h = Mathf.Max(0.5f, b.size.y);
        Transform head = e.avatar ? e.avatar.Bone("head") : null;
        float k = Mathf.Max(0.01f, e.transform.lossyScale.y);
        // Without a head bone the aim point is 22% of the height below the bounds top: max.y 2 and
        // h 2 give y 1.56.
        Vector3 target = head
            ? head.position + Vector3.up * 0.30f * k
            : new Vector3(e.transform.position.x, b.max.y - h * 0.22f, e.transform.position.z);
        porCam.fieldOfView = 26f;
        // The camera sits in front of the character, 3.10 along forward, 0.75 sideways and 0.20
        // up, all times the scale k. Without a head bone the horizontal offset is also multiplied
        // by h/2.5, so h 2 gives 0.8.
        porCam.transform.position = target + (f * 3.10f + rgt * 0.75f) * k * (head ? 1f : h / 2.5f) + Vector3.up * 0.20f * k;
        porCam.transform.LookAt(target);
        porLight.enabled = true;
        porCam.targetTexture = faceRT;
        porCam.Render();
        // The face texture goes out as slot 0; the body texture below uses slot 1.
        KWebPortrait.Push(0, faceRT);
        // Tarayıcı arayüzü isterse tam vücut karesi de çekilip ona gönderilir.
        bool webBody = KWebHud.On && KWebPortrait.DollWanted;
        // A body shot is rendered when the local figure image is attached to a panel and the web
        // HUD is off, or when the web HUD asks for the doll.
        if ((figureImage is { panel: not null } && !KWebHud.On) || webBody)
        {
            Vector3 mid = new Vector3(e.transform.position.x, b.center.y, e.transform.position.z);
            porCam.fieldOfView = 30f;
            // In web mode the view direction is the forward vector turned about the vertical by
            // DollYaw, converted from radians to degrees.
            Vector3 view = webBody ? Quaternion.AngleAxis(KWebPortrait.DollYaw * Mathf.Rad2Deg, Vector3.up) * f : f;
            Vector3 sh = Vector3.Cross(Vector3.up, view);
            // For h = 2 the camera is 3.5 along the view, 0.42 sideways and 0.16 above the bounds
            // centre height.
            porCam.transform.position = mid + (view * 1f + sh * 0.12f) * h * 1.75f + Vector3.up * (h * 0.08f);
            porCam.transform.LookAt(mid);
            porCam.targetTexture = bodyRT;
            porCam.Render();
            if (webBody) KWebPortrait.Push(1, bodyRT);
            // The image is assigned only when it isn't already bodyRT, so its class and scale mode
            // are set once.
            if (figureImage is { image: var im } && im != (Texture)bodyRT)
            {
                figureImage.image = bodyRT;
                figureImage.scaleMode = ScaleMode.ScaleToFit;
                figureImage.AddToClassList("por");
            }
        }
        // Clearing the target and switching the light off keeps both from affecting anything
        // between ticks.
        porCam.targetTexture = null;
        if (porLight) porLight.enabled = false;
    }

    void PortraitEnd()
    {
        // Destroying the camera object also removes the child light. Clearing porSelf forces the
        // re-layer pass on the next tick.
        if (porCam) Destroy(porCam.gameObject);
        if (faceRT) faceRT.Release(); if (bodyRT) bodyRT.Release();
        porCam = null; faceRT = null; bodyRT = null; porSelf = null;
    }

    // ================================================= HARİTA — kaydırma + içindeki isimler
    JObject MapData(string z) => string.IsNullOrEmpty(z) ? new JObject()
        : mapData.TryGetValue(z, out var d) ? d
        : (mapData[z] = Resources.Load<TextAsset>("kmap/" + z) is { } t ? JObject.Parse(t.text) : new JObject());
    /// <summary>
    /// Takes "size" from the cached map JSON, otherwise from the zone data, otherwise 1000. MapData
    /// caches each zone's parsed asset, and a missing asset is cached as an empty object.
    /// </summary>
    float ZoneSize => KData.Num(MapData(zone)["size"], KData.Num(KData.Zone(zone ?? "")?["size"], 1000f));
    MapView View()
    {
        // One MapView per zone, created on first use. A null zone shares the "" key.
        if (!mapViews.TryGetValue(zone ?? "", out var v)) mapViews[zone ?? ""] = v = new MapView();
        float half = ZoneSize / 2f;
        v.zoom = Mathf.Clamp(v.zoom, 1f, 4f);
        // For a zone size of 1000 at zoom 2, half is 500 and lim is 250. At zoom 1, lim is 0 and
        // the centre is pinned to 0.
        float lim = half - half / v.zoom;            // merkez hiçbir zaman harita dışına taşamaz
        v.CenterX = Mathf.Clamp(v.CenterX, -lim, lim); v.CenterZ = Mathf.Clamp(v.CenterZ, -lim, lim);
        return v;
    }
    Vector2 MapPos(float x, float z)
    {
        var v = View();
        // With mapN 720, size 1000 and zoom 2, s is 1.44. World x 250 with centre 0 maps to
        // 250·1.44 + 360 = 720 px. Z maps straight to pixel y with no flip.
        float s = mapN / ZoneSize * v.zoom;           // dünya birimi → piksel
        return new Vector2((x - v.CenterX) * s + mapN / 2f, (z - v.CenterZ) * s + mapN / 2f);
    }
    Vector2 MapToWorld(Vector2 px)
    {
        var v = View();
        float s = mapN / (ZoneSize / v.zoom);         // bir dünya biriminin piksel karşılığı
        // This is the inverse of MapPos, since mapN/s equals the visible world span ZoneSize/zoom.
        // At pixel 540 with mapN 720, size 1000 and zoom 2: (0.75 − 0.5)·500 = 125.
        return new Vector2(v.CenterX + (px.x / mapN - 0.5f) * (mapN / s), v.CenterZ + (px.y / mapN - 0.5f) * (mapN / s));
    }
    void MapZoom(float f, Vector2? at = null)         // at verilirse o nokta sabit kalsın (imlece zoom)
    {
        var v = View();
        // The world point under the cursor is sampled before and after the zoom change. Shifting
        // the centre by the difference keeps it under the cursor, unless the next View() clamp
        // pulls the centre back at the map edge.
        Vector2? w = at.HasValue ? MapToWorld(at.Value) : null;
        v.zoom = Mathf.Clamp(v.zoom * f, 1f, 4f);
        if (w.HasValue)
        {
            Vector2 w2 = MapToWorld(at.Value);
            v.CenterX += w.Value.x - w2.x; v.CenterZ += w.Value.y - w2.y;
        }
        DrawMap();
    }

    void OpenMap()
    {
        // The map is at most 720 px, less on short screens, leaving 170 px for the rest of the
        // window.
        mapN = Mathf.Min(720f, UiKit.ScreenHeight - 170f);
        var win = Win("map", mapN + 4f + 46f, UiKit.ScreenWidth / 2f - (mapN + 50f) / 2f, 20f, "Harita — " + KData.ZoneName(zone));
        // Çerçeve + harita
        var wrap = UiKit.Div(null, win);
        wrap.pickingMode = PickingMode.Position;
        wrap.style.height = wrap.style.width = mapN + 4f;
        wrap.style.flexShrink = 0;
        Border(wrap, 2f, GoldDark, 4f);
        wrap.style.overflow = Overflow.Hidden;
        wrap.style.backgroundColor = (Color)new Color32(18, 12, 6, 255);
        mapEl = UiKit.Div(null, wrap);
        mapEl.pickingMode = PickingMode.Position;
        Abs(mapEl, 0, 0, mapN, mapN);
        mapEl.style.overflow = Overflow.Hidden;
        mapImg = new Image { image = Resources.Load<Texture2D>("kmap/" + zone), scaleMode = ScaleMode.StretchToFill,
            pickingMode = PickingMode.Ignore };
        mapImg.style.position = Position.Absolute;
        mapEl.Add(mapImg);
        // Layer order: image, static names, the custom-drawn MapLayer, then pooled dynamic labels.
        // Every layer ignores picking, so pointer events reach mapEl.
        mapMarks = IgnorePicking(UiKit.Div(null, mapEl));
        Abs(mapMarks, 0, 0, mapN, mapN);
        mapDyn = new MapLayer { Hud = this, pickingMode = PickingMode.Ignore };
        Abs(mapDyn, 0, 0, mapN, mapN);
        mapEl.Add(mapDyn);
        mapSelf = IgnorePicking(UiKit.Div(null, mapEl));
        Abs(mapSelf, 0, 0, mapN, mapN);
        // Pooled labels from an earlier window belonged to the old mapSelf and are dropped.
        mapDynLbl.Clear();
        mapEl.RegisterCallback<WheelEvent>(on =>    // tekerlek = harita merkezinden
        {
            // Unlike cursor-anchored zoom, the wheel resets the centre first, so it always zooms
            // about the map's middle. Scrolling up (negative delta) zooms in by 1.3.
            var v = View(); v.CenterX = v.CenterZ = 0;        // önce tam merkeze dön, sonra büyüt
            MapZoom(on.delta.y < 0 ? 1.3f : 1f / 1.3f);
            on.StopImmediatePropagation();
        });
        // Sürükleme: basılan nokta imlecin altında kalır; tıklama oraya yürütür
        var mc = new MapController { Host = this };
        mapEl.RegisterCallback<PointerDownEvent>(mc.OnPointerDown);
        mapEl.RegisterCallback<PointerMoveEvent>(mc.OnPointerMove);
        mapEl.RegisterCallback<PointerUpEvent>(mc.OnPointerUp);
        // Arama kutusu
        var btns = UiKit.Div(null, wrap);
        btns.pickingMode = PickingMode.Ignore;
        btns.style.position = Position.Absolute;
        btns.style.left = 10;
        btns.style.top = 10;
        btns.style.width = 300f;
        var searchRow = Row(btns, Justify.FlexStart);
        mapQ = new TextField { maxLength = 40 };
        mapQ.AddToClassList("kfld");
        mapQ.AddToClassList("mf-q");
        mapQ.style.flexGrow = 1; mapQ.style.marginRight = 4; mapQ.style.marginLeft = 0;
        mapQ.style.marginBottom = mapQ.style.marginTop = 0;
        searchRow.Add(mapQ);
        // Styles the inner input element when it exists, otherwise the field itself.
        var mapQI = mapQ.Q(null, "unity-text-field__input") ?? mapQ;
        mapQI.style.backgroundColor = new Color(10f / 255f, 6f / 255f, 3f / 255f, 0.92f); Border(mapQI, 1f, GoldDark, 3f); Pad(mapQI, 6, 8, 6, 8);
        mapQI.style.fontSize = 13.806f; mapQI.style.color = InkColor; UiKit.Fonts(mapQI, "nunito", 600);
        mapQ.textEdition.placeholder = "NPC ya da canavar ara...";
        mapQ.textEdition.hidePlaceholderOnFocus = false;
        // Reopening the map shows the label of the earlier selection.
        mapQ.value = mapFind != null ? KData.Str(mapFind["label"], "") : "";
        WBtn(searchRow, "Oraya git", MapGo, false, true, true).tooltip = "Seçilen yere yürü";
        mapList = new ScrollView(ScrollViewMode.Vertical);
        mapList.AddToClassList("kscroll");
        mapList.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        mapList.style.maxHeight = 260f; mapList.style.marginTop = 2;
        mapList.style.backgroundColor = new Color(10f / 255f, 6f / 255f, 3f / 255f, 0.95f);
        Border(mapList, 1f, GoldDark, 3f); UiKit.Show(mapList, false);
        btns.Add(mapList);
        mapQ.RegisterCallback<FocusInEvent>(mc.OnFocusIn);
        mapQ.RegisterValueChangedCallback(c =>
        {
            // An empty query drops the selection. Two or more characters go to the controller, and
            // anything shorter clears and hides the result list.
            if (string.IsNullOrEmpty(KData.Str(c.newValue))) mapFind = null;
            if (KData.Str(c.newValue).Length >= 2) mc.OnQueryChanged(c);
            else { mapList?.Clear(); UiKit.Show(mapList, false); }
        });
        // The list is cleared 180 ms after focus leaves, and only if focus has not returned to the
        // field by then.
        mapQ.RegisterCallback<FocusOutEvent>(_ => mapQ.schedule.Execute(() =>
        {
            if (mapList?.panel?.focusController?.focusedElement != mapQ) { mapList?.Clear(); UiKit.Show(mapList, false); }
        }).StartingIn(180));
        var side = UiKit.Div(null, wrap);
        side.pickingMode = PickingMode.Ignore;
        side.style.position = Position.Absolute; side.style.right = 10; side.style.bottom = 10;
        // Corner buttons. The + and − buttons keep the current centre, while "⤢" resets to zoom 1
        // at the centre.
        foreach (var (b, t, a) in new[] { ("+", "Yakınlaştır (tekerlek)", (System.Action)(() => MapZoom(1.3f))), ("−", "Uzaklaştır", (System.Action)(() => MapZoom(1f / 1.3f))),
            ("◎", "Beni ortala", (System.Action)mc.CenterOnSelf),
            ("⤢", "Tüm harita", (System.Action)(() => { var v = View(); v.zoom = 1; v.CenterX = v.CenterZ = 0; DrawMap(); })) })
        {
            var bt = WBtn(side, b, a, false, true, true); bt.style.width = bt.style.height = 32;
            bt.style.marginBottom = 4; Pad(bt, 0, 0, 0, 0);
            bt.tooltip = t;
            if (bt.Q<Label>() is { } tl) { tl.style.fontSize = 18; tl.style.letterSpacing = 0; }
        }
        // Lejant
        VisualElement LegendRow = Row(win, Justify.FlexStart);
        LegendRow.style.flexWrap = Wrap.Wrap;
        LegendRow.style.marginTop = 8; LegendRow.style.flexShrink = 0;
        void AddLegend(string col, string text)
        {
            var dot = UiKit.Div(null, LegendRow);
            dot.style.width = dot.style.height = 10;
            dot.style.marginLeft = 8; dot.style.marginRight = 4;
            dot.style.backgroundColor = KData.Hex(col);
            WT(LegendRow, text, 12.744f, 600);
        }
        // Wood, mine and herb legend entries appear only when the zone's map data lists them under
        // "profs".
        var leg = new List<string>(KData.Strs(MapData(zone)["profs"]));
        AddLegend("#ffe08a", "NPC"); AddLegend("#c9a8ff", "Işınlanma kapısı");
        if (leg.Contains("wood")) AddLegend("#8acb6a", "Odun");
        if (leg.Contains("mine")) AddLegend("#c8d4e0", "Maden");
        if (leg.Contains("herb")) AddLegend("#ff9ad0", "Bitki");
        mapInfo = WT(LegendRow, "Haritaya tıkla: oraya yürü", 12.744f, 600);
        DrawMap();
    }

    void DrawMap()
    {
        if (mapEl == null || !Shown("map")) return;
        var v = View();
        float half = ZoneSize / 2f, s = mapN / ZoneSize * v.zoom;
        // The image is mapN·zoom wide and offset so the view centre lands mid-window. Size 1000,
        // mapN 720, zoom 2 and centre 0 give a 1440 px image at left 360 − 500·1.44 = −360.
        mapImg.style.width = mapImg.style.height = mapN * v.zoom;
        mapImg.style.left = mapN / 2f - (v.CenterX + half) * s; mapImg.style.top = mapN / 2f - (v.CenterZ + half) * s;
        mapMarks.Clear();
        // İsimler: çakışanlar önceliğe göre elenir.
        var taken = new List<Rect>();
        var rules = (MapData(zone)?["labels"] as JArray) ?? new JArray();
        // Greedy placement: higher prio names claim space first, and any later rectangle
        // overlapping a claimed one is skipped.
        foreach (var L in rules.OrderByDescending(l => KData.Num(l["prio"]))) // önemli (büyük/altın) isim önce yerleşir; küçükleri eler
        {
            var q = MapPos(KData.Num(L["x"]), KData.Num(L["z"]));
            // The dy offset grows with zoom by min(1.6, 0.6 + 0.4·zoom): 1.0 at zoom 1, capped at
            // 1.6 from zoom 2.5.
            float ly = q.y + KData.Num(L["dy"]) * Mathf.Min(1.6f, 0.6f + v.zoom * 0.4f);
            // Names whose anchor is more than 60 px sideways or 20 px vertically outside the
            // square are skipped.
            if (q.x < -60 || q.x > mapN + 60 || ly < -20 || ly > mapN + 20) continue;
            if (v.zoom < 1.5f && KData.Num(L["prio"]) <= 1) continue;   // uzak zoomda çok küçük isimler gizlenir, yaklaşınca belirir
            // Without an explicit "w", width is estimated at 0.6·size per character plus 6: size
            // 13 with 10 characters gives 84.
            float sz = KData.Num(L["size"], 13), w = KData.Num(L["w"], sz * 0.6f * KData.Str(L["txt"]).Length) + 6, lh = sz + 4;
            var r = new Rect(q.x - w / 2, ly - lh + 3, w, lh);
            if (taken.Any(t => t.Overlaps(r))) continue;
            taken.Add(r);
            MapText(mapMarks, KData.Str(L["txt"]), q.x, ly, sz, KData.Hex(KData.Str(L["col"], "#ffffff")), 1.75f);
        }
        mapDyn?.MarkDirtyRepaint();
    }
    /// <summary>
    /// Creates a label or reuses the one passed in. The 300 px box is centred on x, and
    /// lower-centre anchoring puts the text baseline area at y + 0.15·size. Rich text is off so a
    /// "&lt;" inside a name doesn't swallow it.
    /// </summary>
    static Label MapText(VisualElement p, string t, float x, float y, float size, Color col, float outline = 1.5f, Label l = null)
    {
        if (l == null)
        {
            l = WT(p, "", size, 800);
            l.enableRichText = false;                // isimdeki "<" zengin metin sanılıp isim kaybolmasın
            l.style.position = Position.Absolute; l.style.unityTextAlign = TextAnchor.LowerCenter; l.style.whiteSpace = WhiteSpace.NoWrap;
        }
        l.text = t; l.style.fontSize = size; l.style.color = col;
        l.style.width = 300; l.style.left = x - 150; l.style.top = y - size * 1.25f; l.style.height = size * 1.4f;
        l.style.unityTextOutlineWidth = outline * 0.3f;
        l.style.unityTextOutlineColor = new Color(0, 0, 0, 0.9f);
        l.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = outline * 2f, color = new Color(0, 0, 0, 0.95f) };
        UiKit.Show(l, true); return l;
    }
    /// <summary>
    /// Hands out pooled labels on mapSelf in index order. The label at mapDynUsed is reused if
    /// present, otherwise a new one is appended, and the counter advances either way.
    /// </summary>
    Label DynText(string t, float x, float y, float size, Color col, float outline = 1.5f)
    {
        var l = mapDynUsed < mapDynLbl.Count ? mapDynLbl[mapDynUsed] : null;
        l = MapText(mapSelf, t, x, y, size, col, outline, l);
        if (mapDynUsed >= mapDynLbl.Count) mapDynLbl.Add(l);
        mapDynUsed++; return l;
    }
}
