using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The main menu driven through its screens against the stand-in server, from boot to the world.</summary>
public class MenuTests : ServerTest
{
    static SytatoGame G => SytatoGame.Instance;
    static VisualElement Intro => UiKit.Root.Q(className: "m-intro");
    static JObject Rem => PlayerPrefs.GetString("kz_rem", "") is var s && s.Length > 0 ? JObject.Parse(s) : null;
    static TextField NameField => UiKit.Root.Query<TextField>().ToList().Last();
    static KAvatar Hero => UnityEngine.Object.FindObjectsByType<KAvatar>(FindObjectsSortMode.None).Single(a => a.transform.parent.name == "Vitrin");

    static bool Within(int frames, Func<bool> done)
    {
        for (int i = 0; i < frames && !done(); i++) EngineHost.Frame();
        return done();
    }

    /// <summary>What Play does; the intro is skipped with a key, up to the login form or the server list.</summary>
    static void Start()
    {
        KMenu.Instance.Boot();
        Until(() => Intro != null);
        EngineHost.Frames(5);
        Keyboard.current.Tap(Key.Space);
        Until(() => OnScreen("HESAP GİRİŞİ") || OnScreen("SUNUCU SEÇ"));
        EngineHost.Frames(5);
    }

    /// <summary>Types the account into the login form (focus starts in the name, Tab moves on) and submits.</summary>
    static void LogIn(string user, bool remember = false)
    {
        Type(user); Tap(Key.Tab); Type("pw");
        if (remember) Click("Beni hatırla");
        Click("Giriş Yap");
        Until(() => OnScreen("SUNUCU SEÇ"));
    }

    static void Characters(string user)
    {
        Start();
        LogIn(user);
        Click(ServerName);
        Until(() => OnScreen("KARAKTERLER"));
    }
    const string ServerName = "Yerel";

    /// <summary>A mouse click in the middle of an element, as the console's "point x y" (top-left screen pixels).</summary>
    static void MouseClick(VisualElement e)
    {
        float s = 1 / RuntimePanelUtils.ScreenToPanel(e.panel, Vector2.one).x;
        Host.Command(FormattableString.Invariant($"point {e.worldBound.center.x * s} {e.worldBound.center.y * s}"));
        EngineHost.Frames(3);
    }
    static VisualElement Row(string title) => UiKit.Root.Query<Label>(className: "m-lt").ToList().Last(l => l.text == title).parent;
    static void Step(string row, string arrow) => Send<ClickEvent>(Row(row).Query<Label>(className: "m-ar").ToList().First(l => l.text == arrow));
    static void Swatch(string row, int i) => Send<ClickEvent>(Row(row).Query(className: "m-sw").ToList()[i]);

    static JObject Char(string name) =>
        Call("GET", "/api/characters?server=1").ok.OfType<JObject>().First(c => (string)c["name"] == name);

    static void InWorld(string name)
    {
        Until(() => G.self != null && G.playing && !KMenu.LoadingOpen, 30f);
        Assert.Equal(name, G.self.name);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void BootShowsTheLoadingBarThenAnIntroThatAClickOrAKeySkips(bool click)
    {
        KMenu.Instance.Boot();
        Until(() => OnScreen("Dünya inşa ediliyor..."));
        Assert.True(KMenu.LoadingOpen);
        Assert.NotNull(UiKit.Root.Q(className: "m-runbar"));
        Until(() => Intro != null);
        Assert.False(KMenu.LoadingOpen);
        EngineHost.Frames(10);
        if (click) MouseClick(Intro); else Keyboard.current.Tap(Key.Space);
        // Left alone the intro lasts 4.2 s and fades for .9 s.
        Assert.True(Within(70, () => OnScreen("HESAP GİRİŞİ")));
        Assert.Null(Intro);
        // The 3D showcase stands behind the menu: the hero on the altar and the dragon.
        var show = F<GameObject>(KMenu.Instance, "show");
        Assert.True(show && show.activeSelf);
        Assert.NotNull(show.GetComponentInChildren<KAvatar>());
        Assert.Equal(show.transform, F<GameObject>(KMenu.Instance, "dragon").transform.parent);
    }

    [Fact]
    public void LoginShowsTheServersErrorsThenEnters()
    {
        Login("ali");
        Start();
        Type("ali"); Tap(Key.Tab); Type("xx"); Tap(Key.Enter);
        Until(() => OnScreen("Kullanıcı adı ya da şifre hatalı."));
        Tap(Key.Backspace); Tap(Key.Backspace); Tap(Key.Enter);
        Until(() => OnScreen("Eksik alan: password"));
        Assert.True(OnScreen("HESAP GİRİŞİ"));
        Type("pw");
        Click("Giriş Yap");
        Until(() => OnScreen("SUNUCU SEÇ"));
        Assert.Null(Rem);
    }

    [Fact]
    public void AnAccountSignedUpOnTheSiteIsOfferedTheMailAgain()
    {
        Assert.Null(Call("POST", "/api/register", new JObject { ["username"] = "ayse", ["password"] = "pw", ["email"] = "ayse@posta.example" }).err);   // the site's sign-up form
        Start();
        Assert.False(OnScreen("Onay mailini tekrar gönder"));
        Type("ayse"); Tap(Key.Tab); Type("pw");
        Click("Giriş Yap");
        Until(() => OnScreen("Onay mailini tekrar gönder"));
        Click("Onay mailini tekrar gönder");
        Until(() => OnScreen("ayse@posta.example"));
        Assert.False(OnScreen("Onay mailini tekrar gönder"));
        Click("Giriş Yap");
        Until(() => OnScreen("SUNUCU SEÇ"));
    }

    [Fact]
    public void RememberMeSurvivesARestartAndAnotherAccountForgetsIt()
    {
        Start();
        LogIn("veli", remember: true);
        string token = SytatoApi.Token;
        Assert.Equal(("veli", token), ((string)Rem["u"], (string)Rem["token"]));

        Restart();   // a new run of the program: the remembered login skips the form
        Start();
        Assert.True(OnScreen("SUNUCU SEÇ"));
        Assert.Equal(token, SytatoApi.Token);

        Click("Farklı Hesap");
        Until(() => OnScreen("HESAP GİRİŞİ"));
        Assert.Null(Rem);
        Assert.Null(SytatoApi.Token);
        EngineHost.Frames(5);
        LogIn("can");
        Assert.True(OnScreen("<b><color=#f6dc9c>can</color></b>"));
        Assert.Null(Rem);
    }

    [Fact]
    public void LogoutKeepsTheRememberedNameAndTheOtherAccountLinkForgetsIt()
    {
        Start();
        LogIn("deniz", remember: true);
        Click("Çıkış");
        Until(() => OnScreen("HESAP GİRİŞİ"));
        Assert.Null(SytatoApi.Token);
        Assert.Equal(new JObject { ["u"] = "deniz" }.ToString(), Rem.ToString());
        Assert.True(OnScreen("[deniz]"));

        Click("Farklı hesapla giriş yap");
        Assert.Null(Rem);
        Assert.False(OnScreen("[deniz]"));
        Assert.False(OnScreen("Farklı hesapla giriş yap"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void DevAutoLoginEntersTheNamedCharacterOnlyOnALocalServer(bool local)
    {
        Login("ece");
        CreateChar("Birinci");
        CreateChar("Ikinci");
        SytatoApi.Token = null;
        if (local) SytatoApi.Base = "http://localhost:" + server.Port;
        else SytatoApi.Base = "https://sytato.example";
        AutoLogin("ece:pw:Ikinci", () =>
        {
            KMenu.Instance.Boot();
            if (local) InWorld("Ikinci");
            else Until(() => Intro != null);
        });
    }

    [Fact]
    public void ServerListShowsTheLoadAndTheAccountsCharacters()
    {
        Login("efe");
        CreateChar("Efe");
        CreateChar("Efes");
        Start();
        LogIn("efe");
        Assert.True(OnScreen(ServerName) && OnScreen("2 karakter") && OnScreen("Normal"));
        Assert.True(OnScreen("<b><color=#f6dc9c>efe</color></b>"));
        var status = typeof(KMenu).GetMethod("ServerStatus", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(new[] { "Normal", "Yoğun", "Yoğun", "Dolu" },
            new[] { 119, 120, 299, 300 }.Select(n => (((string, string))status.Invoke(null, new object[] { n })).Item1));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void CharacterListEntersTheWorldByButtonOrDoubleClick(bool doubleClick)
    {
        Login("kaan");
        CreateChar("Kaan", "warrior", 1);
        CreateChar("Kaya", "mage", 1);
        Characters("kaan");
        Assert.True(OnScreen("Kaan") && OnScreen("Savaşçı · Kıpçak · Erkek") && OnScreen("Büyücü · Kıpçak · Erkek") && OnScreen("Lv 1"));
        Click("Kaya");
        if (doubleClick)
        {
            var card = UiKit.Root.Query<Label>(className: "m-ci-nt").ToList().First(l => l.text == "Kaya");
            MouseClick(card);
            MouseClick(card);
        }
        else Click("Oyuna Gir");
        InWorld("Kaya");
    }

    [Fact]
    public void CreatingACharacterTakesTheFormsChoicesAndSelectsIt()
    {
        Login("mert");
        CreateChar("Mert", "warrior", 1);
        Characters("mert");
        Click("+ Yeni Karakter");
        // The race is locked to the account's first character: the other one does not answer.
        Assert.True(OnScreen("Hesabın Kıpçak Hanlığı ırkına bağlı"));
        Click("Oğuz Beyliği");
        Click("Büyücü");
        Click("Kadın");
        Assert.False(OnScreen("Sakal"));
        Assert.True(OnScreen("Canavarların teni yeşildir."));
        Step("Yüz", "‹");           // 3 -> 1: face 2 is for men
        Step("Saç", "‹");           // 3 -> 2
        Swatch("Saç rengi", 1);
        Swatch("Göz rengi", 0);
        MouseClick(NameField);
        Type("Selin");
        Click("Oluştur");
        Until(() => OnScreen("Oyuna Gir"));
        EngineHost.Frames(2);

        var c = Char("Selin");
        var look = new KAvatar.LookSel { face = 0, hair = 1, HairColor = 1 };
        Assert.Equal(("mage", 1, "f", KAvatar.Pack(look), 1), ((string)c["cls"], (int)c["race"], (string)c["gender"], (int)c["face"], (int)c["hair"]));
        // The preview shows the new character: it is the selected one.
        Assert.Equal(look, Hero.look);
    }

    [Fact]
    public void TheFirstCharacterCreatedLocksTheRaceOfTheNextForm()
    {
        Characters("sena");
        Click("Kıpçak Hanlığı");
        MouseClick(NameField);
        Type("Sena");
        Click("Oluştur");
        Until(() => OnScreen("Oyuna Gir"));
        Click("+ Yeni Karakter");
        Assert.True(OnScreen("Hesabın Kıpçak Hanlığı ırkına bağlı"));
    }

    [Fact]
    public void CreatingCapsTheNameAtNAME_MAXAndShowsTheServersError()
    {
        Characters("nur");
        int max = KData.GetInt("NAME_MAX");
        MouseClick(NameField);
        Type(new string('a', max + 4));
        Assert.Equal(max, NameField.value.Length);
        for (int i = 2; i < max; i++) Tap(Key.Backspace);
        Click("Oluştur");
        Until(() => OnScreen($"İsim 3-{max} karakter olmalı."));
        Assert.Empty(Call("GET", "/api/characters?server=1").ok);
    }

    [Fact]
    public void EditingAnOlderCharactersLookSavesItOnce()
    {
        Login("irem");
        CreateChar("Irem");     // face 1, below LOOK_FLAG: an older character with one free edit
        Characters("irem");
        Click("Görünümü Düzenle (ücretsiz)");
        Until(() => OnScreen("Eski karakterler bir kez ücretsiz düzenler."));
        Step("Yüz", "›");
        Swatch("Saç rengi", 2);
        Click("Kaydet");
        Until(() => !OnScreen("Eski karakterler"));
        EngineHost.Frames(2);

        var c = Char("Irem");
        Assert.Equal((KAvatar.Pack(new KAvatar.LookSel { face = 2 }), 2), ((int)c["face"], (int)c["hair"]));
        Assert.False(OnScreen("Görünümü Düzenle"));
    }

    [Fact]
    public void CreditsListTheSourcesAndQuitEndsTheProgram()
    {
        Start();
        Click("Kaynaklar");
        var credit = (JArray)KData.Shared["CREDITS"][0];
        Assert.True(OnScreen("KAYNAKLAR") && OnScreen((string)credit[0]) && OnScreen((string)credit[2]));
        Click("×");
        Assert.False(OnScreen((string)credit[0]));
        Click("Oyundan Çık");
        Assert.True(EngineHost.QuitRequested);
    }

    /// <summary>The done-criterion: a new account from login to a created character in the world.</summary>
    [Fact]
    public void ANewAccountGoesFromLoginToACreatedCharacterInTheWorld()
    {
        Characters("yeni");
        Assert.True(OnScreen("Henüz karakterin yok."));
        MouseClick(NameField);
        Type("Ilk");
        Click("Oluştur");
        Until(() => OnScreen("Oyuna Gir"));
        Click("Oyuna Gir");
        InWorld("Ilk");
    }

    [Fact]
    public void LooksPackIntoTheFaceNumberAndClampToTheTables()
    {
        var l = new KAvatar.LookSel { face = 2, hair = 1, beard = 1, HairColor = 2, EyeIndex = 1, skin = 1 };
        Assert.Equal(l, KAvatar.Look(0, "m", KAvatar.Pack(l), 2));
        Assert.Equal(KData.GetInt("LOOK_FLAG", 1000), KAvatar.Pack(default));
        // Older characters (below LOOK_FLAG) chose only a face; their hair number is the colour.
        Assert.Equal(new KAvatar.LookSel { face = 1, HairColor = 2 }, KAvatar.Look(0, "m", 1, 2));
        // Out of range values clamp to the tables; women take no beard and no face marked male.
        var wild = new KAvatar.LookSel { face = 9, hair = 9, beard = 9, HairColor = 9, EyeIndex = -1, skin = 9 };
        Assert.Equal(new KAvatar.LookSel { face = 2, hair = 2, beard = 1, HairColor = 2, skin = 1 }, KAvatar.Valid(wild, "m"));
        Assert.Equal(new KAvatar.LookSel { face = 0, hair = 1 }, KAvatar.Valid(new KAvatar.LookSel { face = 1, hair = 1, beard = 1 }, "f"));
    }
}
