/*
 * Adds the mail window, the trade window and its offer list, and static helpers that place UI
 * elements from baked layout data to the partial HUD class. RenderMailWin builds a mail list from
 * the cached `mails` array and a reading pane for `mailSel`, and sends row clicks, claims and
 * deletes through one shared MailRowActions. SetTrade rebuilds the trade window from each server
 * trade message and resets `tradeOffer` to the slots the server lists as mine. TradeOffer appends
 * an inventory slot and sends the whole offer again. The layout helpers lazily parse the
 * "kweb/hud" and "kweb/bake" text resources into webGeo and webBake, then anchor their rectangles
 * against fixed 1600 by 900 extents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Btn = UnityEngine.UIElements.Button;

public partial class GameHud : MonoBehaviour
{
    private void RenderMailWin(bool open = false) {
      // Only an explicit open asks the server for the mail list; later rebuilds reuse the cached
      // array.
      if(open) Game.Send("mails");
      // The signature changes whenever the mail JSON or the selection changes; when Body reports
      // fresh, the method returns before building content.
      string sig = (mails?.ToString(Formatting.None))+"|"+mailSel;
      var b = Body("mail", 640, UiKit.ScreenWidth/2f-320, 90, open, sig, out var fresh); if(fresh) return;
      var ci = new System.Globalization.CultureInfo("tr-TR");
      // Timestamps are Unix milliseconds, and a missing value becomes 0, shown as 1 January 1970
      // local time. Out-of-range values throw inside FromUnixTimeMilliseconds and fall back to the
      // current time.
      Func<JToken,DateTime> at = a=>{ try{ return System.DateTimeOffset.FromUnixTimeMilliseconds((long?)a ?? 0).LocalDateTime; }catch{ return DateTime.Now; } };
      // A mail counts as a gift when it has at least one item or a positive akce or premium
      // amount.
      Func<JToken,bool> gift = bg=> (bg["items"] as JArray)?.Count>0 || KData.Num(bg["akce"])>0 || KData.Num(bg["premium"])>0;
      var row = Row(b, Justify.FlexStart); row.style.alignItems = Align.Stretch; row.style.minHeight = 320;
      var list = new ScrollView(ScrollViewMode.Vertical); list.AddToClassList("kscroll"); list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      list.style.width = 230; list.style.flexShrink = 0; list.style.maxHeight = 420; list.style.marginRight = 10;
      list.contentContainer.style.paddingRight = 6; list.style.borderRightWidth = 1; list.style.borderRightColor = Rgba(217,181,106,.2f);
      row.Add(list);
      var arr = mails ?? new JArray();
      var acts = new MailRowActions { Hud = this };
      foreach(var m in arr){
        int id = (int)KData.Num(m["id"]); bool sel = id==mailSel, unread = !KData.Bool(m["read"]);
        var rr = UiKit.Div(null, list.contentContainer); rr.pickingMode = PickingMode.Position; rr.style.flexDirection = FlexDirection.Row; rr.style.alignItems = Align.Center;
        Pad(rr, 7,8,7,8); rr.style.marginBottom = 4;
        // `sel` is captured per row, so the hover and leave handlers restore that row's own
        // selected or plain background.
        rr.SetSel(sel?"#3b2a17":"", "transparent", 4f);
        rr.RegisterCallback<PointerEnterEvent>(_=>rr.SetSel(sel?"#3b2a17":"#342512","transparent",4f));
        rr.RegisterCallback<PointerLeaveEvent>(_=>rr.SetSel(sel?"#3b2a17":"","transparent",4f));
        var ic = UiKit.Div(null, rr); ic.pickingMode = PickingMode.Ignore; ic.style.width = 22; ic.style.height = 22; ic.style.flexShrink = 0; ic.style.marginRight = 8;
        // The gift icon appears only while a gift is still unclaimed; claimed gift mails show the
        // plain mail icon.
        ic.style.backgroundImage = new StyleBackground(LoadWebTexture(gift(m)&&!KData.Bool(m["claimed"])?"emo_gift":"emo_mail")); ic.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        var tc = UiKit.Div(null, rr); tc.pickingMode = PickingMode.Ignore; tc.style.flexShrink = 1; tc.style.minWidth = 0; tc.style.overflow = Overflow.Hidden;
        // Unread titles get weight 600 and the gold colour, and read titles get 500 and a muted
        // beige.
        var t1 = WT(tc, EscapeText(KData.Str(m["title"])), 14.868f, unread?600:500, unread?GoldHighlight:(Color)new Color32(216,204,180,255), "nunito");
        t1.style.whiteSpace = WhiteSpace.NoWrap; t1.style.overflow = Overflow.Hidden; t1.style.textOverflow = TextOverflow.Ellipsis;
        WT(tc, EscapeText(KData.Str(m["sender"]))+" · "+at(m["at"]).ToString("d MMMM",ci), 11.682f, 600, MUTED, "nunito").style.whiteSpace = WhiteSpace.NoWrap;
        // Selecting marks the mail read once; the window is rebuilt without `open`, so it does not
        // send another "mails" request.
        UiKit.Click(rr, new MailRow { Mail = m, MailId = id, Actions = acts }.OpenMail);
      }
      if(arr.Count==0) WNote(list.contentContainer, "Mektubun yok.").style.marginTop = 0;
      var rd = new ScrollView(ScrollViewMode.Vertical); rd.AddToClassList("kscroll"); rd.horizontalScrollerVisibility = ScrollerVisibility.Hidden; rd.style.flexGrow = 1; rd.style.maxHeight = 420;
      row.Add(rd);
      var rd2 = rd.contentContainer; rd2.style.paddingRight = 4;
      // When `mailSel` matches no mail, including an empty list, the pane shows only the
      // pick-a-mail note and stops.
      var m2 = System.Linq.Enumerable.FirstOrDefault(arr, a=>(int)KData.Num(a["id"])==mailSel);
      if(m2==null){ WNote(rd2, "Okumak için soldan bir mektup seç.").style.marginTop = 0; return; }
      WT(rd2, EscapeText(KData.Str(m2["title"])), 18.054f, 500, GoldHighlight, "baloo").style.marginBottom = 2;
      WT(rd2, EscapeText(KData.Str(m2["sender"]))+" · "+at(m2["at"]).ToString("d MMMM HH:mm",ci), 12.744f, 600, MUTED, "nunito").style.marginBottom = 10;
      var body = UiKit.Div(null, rd2);
      body.pickingMode = PickingMode.Ignore;
      Pad(body, 12, 14, 12, 14); Border(body, 0, Color.clear, 4f);
      body.style.borderTopLeftRadius = body.style.borderTopRightRadius = body.style.borderBottomLeftRadius = body.style.borderBottomRightRadius = 4;
      BgGrad(body, new Color32(239,226,194,255), new Color32(226,208,166,255));
      WT(body, EscapeText(KData.Str(m2["body"])), 14.868f, 600, new Color32(58,42,20,255), "nunito").style.unityParagraphSpacing = 2;
      bool hasGift = gift(m2), claimed = KData.Bool(m2["claimed"]);
      // The claim and delete buttons read MailId from the same actions object the rows use, so it
      // is set to the mail now displayed.
      acts.MailId = mailSel;
      if(hasGift){
        var gb = WBoxEl(rd2, Rgba(217,181,106,.06f), Rgba(217,181,106,.35f), 6, 1); Pad(gb, 10,10,10,10); Mar(gb, 12,0,8,0);
        WT(gb,"Hediye",14.868f,500,GOLD,"baloo").style.marginBottom = 6;
        var rw = Row(gb, Justify.FlexStart); rw.style.flexWrap = Wrap.Wrap; rw.style.alignItems = Align.FlexStart; rw.style.marginBottom = 10;
        foreach(var it in m2["items"] as JArray ?? new JArray()){
          // A missing count defaults to 1, and the count badge is drawn only above 1.
          string id = KData.Str(it["id"]); int n = (int)KData.Num(it["n"],1);
          var ic = UiKit.Div(null, rw); ic.pickingMode = PickingMode.Position; ic.style.width = 82; ic.style.alignItems = Align.Center; Mar(ic, 0,8,8,0);
          if(claimed) ic.style.opacity = .45f;
          var ig = UiKit.Div(null, ic); ig.pickingMode = PickingMode.Ignore; ig.style.width = ig.style.height = 46; ig.style.marginBottom = 3;
          ig.style.alignItems = Align.Center; ig.style.justifyContent = Justify.Center; WSkin(ig,"islot_has",4);
          var img = UiKit.Img("icons/items/"+id,null,ig); img.style.width = img.style.height = 38;
          if(n>1){ var cnt = WT(ig,n.ToString(),11f,600,Color.white,"nunito"); cnt.style.position = Position.Absolute; cnt.style.right = 2; cnt.style.bottom = 0; cnt.style.textShadow = OutlineShadow; }
          WT(ic, EscapeText(KData.Str(KData.Item(id)?["name"],id)), 12.213f, 600, new Color32(232,220,196,255), "nunito").style.unityTextAlign = TextAnchor.UpperCenter;
          // Each cell keeps its item id and count in userData, and its pointer-enter handler is
          // bound to that cell.
          ic.userData = new JObject{["id"]=id,["n"]=n};
          ic.RegisterCallback<PointerEnterEvent>(new GiftItemState { Anchor3 = ic, Actions = acts }.OnPointerEnter);
          ic.RegisterCallback<PointerLeaveEvent>(_=>HideTip());
        }
        // Akce adds a cell only when positive; premium affects the gift test but is not drawn
        // here.
        var ak = KData.Num(m2["akce"]);
        if(ak>0){ var ac = UiKit.Div(null, rw); ac.pickingMode = PickingMode.Ignore; ac.style.width = 82; ac.style.alignItems = Align.Center;
          WT(ac, "<b>"+FormatNumber(ak)+" "+Cur+"</b>", 12.213f, 600, new Color32(232,220,196,255), "nunito").style.unityTextAlign = TextAnchor.UpperCenter; }
        if(claimed) WT(gb,"✓ Hediye alındı", 14.868f, 600, GREEN, "nunito").style.unityTextAlign = TextAnchor.UpperCenter;
        else WBtn(gb, "Hediyeyi Al", acts.ClaimMail).style.alignSelf = Align.Stretch;
      }
      // The last argument is true only when the mail has no gift or its gift is already claimed;
      // otherwise the tooltip below explains what to do first.
      var del = WBtn(rd2, "Mektubu Sil", acts.DeleteMail, true, true, !hasGift|claimed);
      del.style.alignSelf = Align.FlexStart; del.style.marginTop = hasGift?0:10;
      if(hasGift && !claimed) del.tooltip = "Önce hediyeyi al";
    }

  public void SetTrade(JObject m){
      // A finished trade clears the local state and closes the window instead of redrawing it.
      if(KData.Bool(m["done"])){ trade=null; tradeOffer.Clear(); Close("trade"); FillInv(); return; }
      trade = m; tradeOffer.Clear();
      // The offer is rebuilt from the server's slot list, so local state always mirrors the last
      // message.
      foreach(var it in (m["mine"]?["slots"] as JArray) ?? new JArray()) tradeOffer.Add((int)it);
      // The inventory is forced open on the right side so items can be dragged into the offer.
      if(!Shown("inv")){ winSide["inv"]="right"; OpenInv(); }
      VisualElement b;
      // The x position leaves room for fixed widths on the right and is clamped to 20. For a width
      // of 1920 it is 1920-286-446-576 = 612, and for 1200 the result is negative, so 20.
      if(!Shown("trade")) b = Win("trade", 560, Mathf.Max(20, UiKit.ScreenWidth-286-446-576), 110, "Ticaret — "+KData.Str(m["with"]));
      else b = wins["trade"];
      // A window that is already shown is emptied and rebuilt from scratch on each update.
      b.Clear();
      var wrap = UiKit.Div("tr-wrap", b);
      var ts = new TradeState { Hud = this, wrap = wrap, Partner = m };
      ts.BuildSide(m["mine"], true); ts.BuildSide(m["theirs"], false);
      UiKit.Txt("Envanterdeki eşyayı sürükleyip <b>kendi tarafına</b> bırak ya da çift tıkla. Geri almak için teklifteki eşyaya sağ tıkla. İki taraf kilitleyip onaylayınca takas olur.", "n-info", b, "nunito", 700);
      var bt = UiKit.Div("h-btns", b);
      bool l1 = KData.Bool(m["mine"]?["locked"]), l2 = KData.Bool(m["theirs"]?["locked"]);
      UiKit.Btn("Kilitle","btn",ts.SendLock,bt,"sm").SetEnabled(!l1);
      UiKit.Btn("Onayla","btn",ts.SendConfirm,bt,"sm").SetEnabled(l1&&l2&&!KData.Bool(m["mine"]?["ok"]));
      UiKit.Btn("İptal","btn_red",ts.SendCancel,bt,"sm");
      FillInv();
    }

  /// <summary>
  /// Returns false only when no trade is active or the index is negative. Every other case returns
  /// true, even when the item is rejected.
  /// </summary>
  public bool TradeOffer(int i){
      if(trade==null || i<0) return false;
      // A locked side, a slot already offered, or an offer of 12 items leaves the offer unchanged.
      if(KData.Bool(trade["mine"]?["locked"]) || tradeOffer.Contains(i) || tradeOffer.Count>=12) return true;
      var arr=InvArr; if(i>=arr.Count) return true;
      var it=arr[i] as JObject; if(it==null) return true;
      if(KData.Bool(ItemDefinition(it)?["quest"])) { Toast("Görev eşyası ticarete konamaz.","#ff8a7a"); return true; }
      tradeOffer.Add(i);
      // The current akce is resent with the full item list; unparsable text leaves it at 0.
      long a=0; long.TryParse(KData.Str(trade["mine"]?["akce"],"0"),out a);
      Game.Send("toffer", new object[]{"items", new JArray(tradeOffer),"akce",a});
      return true;
    }

  // ===== Geo/Bake/UI Kit =====
  static void WebLoad(){
    // Loading happens once, because webGeo is non-null after the first call.
    if(webGeo!=null) return;
    var ta = Resources.Load<TextAsset>("kweb/hud");
    // A missing resource yields empty objects, so later lookups find nothing rather than failing
    // to load.
    webGeo = ta ? (JObject)JObject.Parse(ta.text)["out"] : new JObject();
    var tb = Resources.Load<TextAsset>("kweb/bake");
    webBake = tb ? JObject.Parse(tb.text) : new JObject();
  }
  static JObject GetGeoEntry(string sel){ WebLoad(); return webGeo[sel] as JObject;}
  static Rect GetWebRect(string sel, int i=0){
    var g=GetGeoEntry(sel);
    if(g==null) { Debug.LogWarning("[web] ölçü yok: "+sel); return new Rect(0,0,0,0); }
    var all=g["all"] as JArray;
    // An index above 0 that lies inside "all" picks that entry; anything else uses "r". With three
    // entries, i=2 gives all[2] and i=5 gives "r".
    var r=(i>0 && all!=null && i<all.Count)? all[i] : g["r"];
    var a=r as JArray; return new Rect((float)a[0],(float)a[1],(float)a[2],(float)a[3]);
  }
  /// <summary>
  /// Returns 0 without an entry and 1 when the entry has no "all" array.
  /// </summary>
  static int WCount(string sel){ var g=GetGeoEntry(sel); return g!=null? ((g["all"] as JArray)?.Count ?? 1) : 0;}
  static Texture2D LoadWebTexture(string name){
    // A missing texture is cached as null, so the load runs only once but the warning repeats on
    // every call.
    if(!webTex.TryGetValue(name,out var t)) webTex[name]=t=Resources.Load<Texture2D>("kweb/"+name);
    if(!t) Debug.LogWarning("[web] görsel yok: "+name);
    return t;
  }
  // bake "el/cap" (document-space) farkı = bölge pad'leri
  static Vector4 GetWebPadding(string name){
    WebLoad(); var e=webBake[name]; if(e==null) return Vector4.zero;
    float cx=(float)e["cap"][0], cy=(float)e["cap"][1], cw=(float)e["cap"][2], ch=(float)e["cap"][3];
    float ex=(float)e["el"][0], ey=(float)e["el"][1], ew=(float)e["el"][2], eh=(float)e["el"][3];
    // The result holds left, top, right and bottom gaps between the capture and the element. A cap
    // of (0,0,100,50) with an element of (10,5,80,40) gives (10,5,10,5).
    return new Vector4(ex-cx, ey-cy, (cx+cw)-(ex+ew), (cy+ch)-(ey+eh));
  }
  /// <summary>
  /// A missing entry gives a zero rect rather than an error.
  /// </summary>
  static Rect GetWebElementRect(string name){ WebLoad(); var a=webBake[name]?["el"] as JArray; return a!=null? new Rect((float)a[0],(float)a[1],(float)a[2],(float)a[3]) : new Rect(0,0,0,0);}
  // top-left sabit absolute konum (ölçek yok)
  static void Abs(VisualElement e, float x, float y, float w, float h){
    e.style.position=Position.Absolute; e.style.left=x; e.style.top=y;
    // Negative sizes leave width or height unset.
    if(w>=0) e.style.width=w; if(h>=0) e.style.height=h;
  }
  // capture rect'ini konuma göre ankrajla (sol/sağ/merkez/alt/üst)
  static void Anchor(VisualElement e, Rect r){
    e.style.position=Position.Absolute; e.style.width=r.width; e.style.height=r.height;
    float cx=r.center.x, cy=r.center.y;
    // The center picks a horizontal third of 1600. Right-third boxes pin their right edge, and
    // middle boxes sit at 50% with a margin measured from 800. For x=700 and width 200 the center
    // is 800, so marginLeft is -100.
    if(cx>1066){ e.style.right=1600-r.xMax; e.style.left=StyleKeyword.Auto; }
    else if(cx>533){ e.style.left=Length.Percent(50); e.style.marginLeft=r.x-800; }
    else e.style.left=r.x;
    // Boxes whose center lies below 450 pin their bottom edge against 900.
    if(cy>450){ e.style.bottom=900-r.yMax; e.style.top=StyleKeyword.Auto; }
    else e.style.top=r.y;
  }
  static VisualElement WBox(string sel, VisualElement parent, string cls=null, int i=0){
    var e=UiKit.Div(cls,parent); Anchor(e,GetWebRect(sel,i)); e.pickingMode = PickingMode.Ignore; return e;
  }
  // görsel: pad'ler kadar genişletilmiş absolute kutu
  static VisualElement WImg(string name, VisualElement parent, float x, float y, float w=-1, float h=-1){
    var t=LoadWebTexture(name); var pd=GetWebPadding(name);
    var e=new VisualElement{pickingMode = PickingMode.Ignore, name="bk_"+name};
    if(t) e.style.backgroundImage=new StyleBackground(t);
    // Without an explicit size the texture is drawn at half its pixel size, so 200x80 becomes
    // 100x40.
    float iw=t?t.width/2f:0, ih=t?t.height/2f:0;
    // The box moves up and left by the pads, and an explicit size grows by the pads on both sides,
    // so the visible part lands on x, y, w and h.
    Abs(e, x - pd.x, y - pd.y, w<0?iw:(w + pd.x + pd.z), h<0?ih:(h + pd.y + pd.w));
    parent?.Add(e); return e;
  }
  static VisualElement WImg9(string name, VisualElement parent, float x, float y, float w, float h, float edge){
    var e=WImg(name, parent, x, y, w, h); var pd=GetWebPadding(name);
    // Slices are in texture pixels, twice the layout units, which matches the 0.5 slice scale. A
    // pad of 3 with an edge of 6 gives 18.
    e.style.unitySliceLeft  =Mathf.RoundToInt((pd.x + edge)*2f);
    e.style.unitySliceTop   =Mathf.RoundToInt((pd.y + edge)*2f);
    e.style.unitySliceRight =Mathf.RoundToInt((pd.z + edge)*2f);
    e.style.unitySliceBottom=Mathf.RoundToInt((pd.w + edge)*2f);
    e.style.unitySliceScale =0.5f;
    return e;
  }
}
