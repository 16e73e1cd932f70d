// Stand-in for the Unity engine (UnityEngine.UIElements): inline style values (IStyle, Style* wrappers, Length, Angle, transforms, filters), their read-back, style sheets (.uss class rules) and the resolved style. Not Unity; plain holder/logic for this program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum FilterFunctionType { None, Custom, Tint, Opacity, Invert, Grayscale, Sepia, Blur, Contrast, HueRotate }

    public partial interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public partial struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
        // px of the given basis (percent of it)
        internal float Px(float basis) => unit == LengthUnit.Percent ? basis * value / 100f : value;
    }

    // degrees
    public partial struct Angle
    {
        public float value { get; set; }
        public Angle(float value) { this.value = value; }
        public static Angle Degrees(float value) => new Angle(value);
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public partial struct Background
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture t) => new Background { renderTexture = t };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
    }

    public partial struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public partial struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public partial struct Rotate
    {
        public Angle angle { get; set; }
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public partial struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector3 scale) { value = scale; }
    }

    public partial struct Cursor
    {
        public Texture2D texture { get; set; }
        public Vector2 hotspot { get; set; }
    }

    public partial struct FilterParameter
    {
        public float floatValue { get; set; }
        public Color colorValue { get; set; }
        public FilterParameter(float value) { floatValue = value; colorValue = default; }
        public FilterParameter(Color value) { floatValue = 0f; colorValue = value; }
    }

    public partial struct FilterFunction
    {
        List<FilterParameter> pars;
        public FilterFunctionType type { get; set; }
        public FilterFunction(FilterFunctionType type) { this.type = type; pars = new List<FilterParameter>(); }
        public void AddParameter(FilterParameter p) => (pars ??= new List<FilterParameter>()).Add(p);
    }

    public partial struct FontDefinition
    {
        public FontAsset fontAsset { get; set; }
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    // ---- Style* wrappers: a value, or a keyword (Null = not set) ----

    public partial struct StyleLength : IStyleValue<Length>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
    }

    public partial struct StyleFloat : IStyleValue<float>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public partial struct StyleInt : IStyleValue<int>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
    }

    public partial struct StyleColor : IStyleValue<Color>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public partial struct StyleEnum<T> : IStyleValue<T>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => value.GetHashCode() ^ (int)keyword;
    }

    public partial struct StyleBackground : IStyleValue<Background>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
    }

    public partial struct StyleTranslate : IStyleValue<Translate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public partial struct StyleRotate : IStyleValue<Rotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public partial struct StyleScale : IStyleValue<Scale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public partial struct StyleTextShadow : IStyleValue<TextShadow>
    {
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    public partial struct StyleFontDefinition : IStyleValue<FontDefinition>
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    public partial struct StyleList<T> : IStyleValue<List<T>>
    {
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleList(List<T> v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
    }

    public partial interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleList<FilterFunction> filter { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleLength unityParagraphSpacing { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleFloat unitySliceScale { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    // The inline style of one element: values kept by property name; a keyword value clears it.
    // With an owner it is the owner's computed style: the inline value, else its sheets' (what the layout reads).
    internal partial class InlineStyle : IStyle
    {
        readonly Dictionary<string, object> v = new Dictionary<string, object>();
        readonly VisualElement owner;
        internal InlineStyle(VisualElement owner = null) { this.owner = owner; }

        T G<T>([CallerMemberName] string n = null) where T : struct
        {
            return (owner?.inline ?? this).v.TryGetValue(n, out var o) || owner != null && owner.Matched().TryGetValue(n, out o) ? (T)o : NullOf<T>.V;
        }

        static class NullOf<T>
        {
            internal static readonly T V = Make();
            static T Make() { object d = default(T); typeof(T).GetProperty("keyword").SetValue(d, StyleKeyword.Null); return (T)d; }
        }

        void S<T>(T val, StyleKeyword k, [CallerMemberName] string n = null)
        {
            // Setting any keyword other than Undefined only removes the inline value here, so
            // Auto, None and Initial behave like Null and let a sheet value show through. In Unity
            // only Null clears the inline value; Auto, None and Initial are kept as inline values
            // that override sheets.
            if (k == StyleKeyword.Undefined) v[n] = val; else v.Remove(n);
            UIPanel.Dirty();
        }

        internal bool Has(string n) => v.ContainsKey(n);

        public StyleEnum<Align> alignItems { get => G<StyleEnum<Align>>(); set => S(value, value.keyword); }
        public StyleEnum<Align> alignSelf { get => G<StyleEnum<Align>>(); set => S(value, value.keyword); }
        public StyleColor backgroundColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleBackground backgroundImage { get => G<StyleBackground>(); set => S(value, value.keyword); }
        public StyleColor borderBottomColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleFloat borderBottomWidth { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleColor borderLeftColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleFloat borderLeftWidth { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleColor borderRightColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleFloat borderRightWidth { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleColor borderTopColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength borderTopRightRadius { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleFloat borderTopWidth { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleLength bottom { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleColor color { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleEnum<DisplayStyle> display { get => G<StyleEnum<DisplayStyle>>(); set => S(value, value.keyword); }
        public StyleList<FilterFunction> filter { get => G<StyleList<FilterFunction>>(); set => S(value, value.keyword); }
        public StyleLength flexBasis { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleEnum<FlexDirection> flexDirection { get => G<StyleEnum<FlexDirection>>(); set => S(value, value.keyword); }
        public StyleFloat flexGrow { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleFloat flexShrink { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleEnum<Wrap> flexWrap { get => G<StyleEnum<Wrap>>(); set => S(value, value.keyword); }
        public StyleLength fontSize { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength height { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleEnum<Justify> justifyContent { get => G<StyleEnum<Justify>>(); set => S(value, value.keyword); }
        public StyleLength left { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength letterSpacing { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength marginBottom { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength marginLeft { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength marginRight { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength marginTop { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength maxHeight { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength maxWidth { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength minHeight { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength minWidth { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleFloat opacity { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleEnum<Overflow> overflow { get => G<StyleEnum<Overflow>>(); set => S(value, value.keyword); }
        public StyleLength paddingBottom { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength paddingLeft { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength paddingRight { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleLength paddingTop { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleEnum<Position> position { get => G<StyleEnum<Position>>(); set => S(value, value.keyword); }
        public StyleLength right { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleRotate rotate { get => G<StyleRotate>(); set => S(value, value.keyword); }
        public StyleScale scale { get => G<StyleScale>(); set => S(value, value.keyword); }
        public StyleEnum<TextOverflow> textOverflow { get => G<StyleEnum<TextOverflow>>(); set => S(value, value.keyword); }
        public StyleTextShadow textShadow { get => G<StyleTextShadow>(); set => S(value, value.keyword); }
        public StyleLength top { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleTranslate translate { get => G<StyleTranslate>(); set => S(value, value.keyword); }
        public StyleColor unityBackgroundImageTintColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => G<StyleEnum<ScaleMode>>(); set => S(value, value.keyword); }
        public StyleFontDefinition unityFontDefinition { get => G<StyleFontDefinition>(); set => S(value, value.keyword); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => G<StyleEnum<FontStyle>>(); set => S(value, value.keyword); }
        public StyleLength unityParagraphSpacing { get => G<StyleLength>(); set => S(value, value.keyword); }
        public StyleInt unitySliceBottom { get => G<StyleInt>(); set => S(value, value.keyword); }
        public StyleInt unitySliceLeft { get => G<StyleInt>(); set => S(value, value.keyword); }
        public StyleInt unitySliceRight { get => G<StyleInt>(); set => S(value, value.keyword); }
        public StyleFloat unitySliceScale { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleInt unitySliceTop { get => G<StyleInt>(); set => S(value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => G<StyleEnum<TextAnchor>>(); set => S(value, value.keyword); }
        public StyleColor unityTextOutlineColor { get => G<StyleColor>(); set => S(value, value.keyword); }
        public StyleFloat unityTextOutlineWidth { get => G<StyleFloat>(); set => S(value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => G<StyleEnum<Visibility>>(); set => S(value, value.keyword); }
        public StyleEnum<WhiteSpace> whiteSpace { get => G<StyleEnum<WhiteSpace>>(); set => S(value, value.keyword); }
        public StyleLength width { get => G<StyleLength>(); set => S(value, value.keyword); }
    }

    public partial interface IResolvedStyle
    {
        Color backgroundColor { get; }
        Color borderBottomColor { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float borderBottomWidth { get; }
        Color borderLeftColor { get; }
        float borderLeftWidth { get; }
        Color borderRightColor { get; }
        float borderRightWidth { get; }
        Color borderTopColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderTopWidth { get; }
        Color color { get; }
        DisplayStyle display { get; }
        float fontSize { get; }
        float height { get; }
        float left { get; }
        float letterSpacing { get; }
        float opacity { get; }
        float paddingBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        float top { get; }
        Visibility visibility { get; }
        float width { get; }
    }

    // What was set inline or by a sheet, else the default; sizes and positions from the last layout.
    internal partial class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        IStyle s => e.computed;
        static Color C(StyleColor c, Color d) => c.keyword == StyleKeyword.Undefined ? c.value : d;
        static float F(StyleFloat f, float d) => f.keyword == StyleKeyword.Undefined ? f.value : d;
        float L(StyleLength l) => l.keyword == StyleKeyword.Undefined ? l.value.Px(e.hierarchy.parent?.layout.width ?? 0f) : 0f;

        public Color backgroundColor => C(s.backgroundColor, Color.clear);
        public Color borderBottomColor => C(s.borderBottomColor, Color.clear);
        public Color borderLeftColor => C(s.borderLeftColor, Color.clear);
        public Color borderRightColor => C(s.borderRightColor, Color.clear);
        public Color borderTopColor => C(s.borderTopColor, Color.clear);
        public float borderBottomLeftRadius => L(s.borderBottomLeftRadius);
        public float borderBottomRightRadius => L(s.borderBottomRightRadius);
        public float borderTopLeftRadius => L(s.borderTopLeftRadius);
        public float borderTopRightRadius => L(s.borderTopRightRadius);
        public float borderBottomWidth => F(s.borderBottomWidth, 0f);
        public float borderLeftWidth => F(s.borderLeftWidth, 0f);
        public float borderRightWidth => F(s.borderRightWidth, 0f);
        public float borderTopWidth => F(s.borderTopWidth, 0f);
        public DisplayStyle display => s.display.keyword == StyleKeyword.Undefined ? s.display.value : DisplayStyle.Flex;
        public float opacity => F(s.opacity, 1f);
        /// <summary>
        /// Letter spacing is read from this element alone, and an unset value gives 0. In Unity
        /// letter-spacing is inherited, so an unset value takes the nearest ancestor's.
        /// </summary>
        public float letterSpacing => L(s.letterSpacing);
        public float paddingBottom => L(s.paddingBottom);
        public float paddingLeft => L(s.paddingLeft);
        public float paddingRight => L(s.paddingRight);
        public float paddingTop => L(s.paddingTop);
        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;

        // inherited ones: the nearest ancestor that sets them
        public Color color
        {
            get { for (var p = e; p != null; p = p.hierarchy.parent) if (p.computed.color.keyword == StyleKeyword.Undefined) return p.computed.color.value; return Color.black; }
        }
        public float fontSize
        {
            get { for (var p = e; p != null; p = p.hierarchy.parent) { var f = p.computed.fontSize; if (f.keyword == StyleKeyword.Undefined && f.value.unit == LengthUnit.Pixel) return f.value.value; } return 14f; }
        }
        public Visibility visibility
        {
            get { for (var p = e; p != null; p = p.hierarchy.parent) if (p.computed.visibility.keyword == StyleKeyword.Undefined) return p.computed.visibility.value; return Visibility.Visible; }
        }
    }

    // A .uss file as Unity's importer gives it: rules of plain class selectors (".a", ".a.b") with
    // longhand length, number and keyword properties. The rules apply to the element the sheet is
    // added to and the elements under it; a rule of more classes wins, then the later one.
    public partial class StyleSheet
    {
        internal static int version;   // classes, sheets or the tree changed: the matched values are read again
        internal List<(string[] sel, Dictionary<string, object> props)> rules = new List<(string[], Dictionary<string, object>)>();

        internal static StyleSheet Parse(string uss)
        {
            var sheet = CreateInstance<StyleSheet>();
            foreach (Match m in Regex.Matches(Regex.Replace(uss, @"/\*.*?\*/", "", RegexOptions.Singleline), @"([^{}]+)\{([^}]*)\}"))
            {
                var props = new Dictionary<string, object>();
                foreach (var d in m.Groups[2].Value.Split(';').Where(d => d.Contains(':')))
                {
                    // Names are camel-cased by turning every "-x" into "X". A property with a
                    // leading dash keeps that first letter in capitals: "-unity-text-align"
                    // becomes "UnityTextAlign", which the case-sensitive lookup below does not
                    // find. Unity's importer maps these names, for example to unityTextAlign.
                    string n = Regex.Replace(d.Split(':')[0].Trim(), "-([a-z])", x => x.Groups[1].Value.ToUpperInvariant()), val = d.Split(':')[1].Trim();
                    // A name that matches no IStyle property, such as a shorthand like "margin",
                    // gives null here and the PropertyType read throws. Unity's importer accepts
                    // shorthands and reports unknown properties rather than failing the whole
                    // sheet.
                    var t = typeof(IStyle).GetProperty(n).PropertyType;
                    float F(string f) => float.Parse(f.Replace("px", "").TrimEnd('%'), CultureInfo.InvariantCulture);
                    // Only plain numbers, "px" or "%" lengths, and enum keywords are understood. A
                    // length of "auto" fails in float.Parse. A color such as "red" reaches the
                    // enum branch, where StyleColor has no generic argument, so it throws. Unity's
                    // importer reads keywords, colors and urls.
                    props[n] = t == typeof(StyleLength) ? new StyleLength(val.EndsWith("%") ? Length.Percent(F(val)) : new Length(F(val)))
                        : t == typeof(StyleFloat) ? new StyleFloat(F(val))
                        : Activator.CreateInstance(t, Enum.Parse(t.GetGenericArguments()[0], val.Replace("-", ""), true));   // flex-end: FlexEnd
                }
                foreach (var sel in m.Groups[1].Value.Split(','))
                    sheet.rules.Add((sel.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries), props));
            }
            sheet.rules = sheet.rules.OrderBy(r => r.sel.Length).ToList();
            return sheet;
        }
    }
}
