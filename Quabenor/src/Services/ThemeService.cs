/*
 * Keeps one live SolidColorBrush per semantic colour key and recolours those brushes in place
 * whenever a theme is applied. Apply stores a validated copy of the settings and walks the
 * resource catalog: missing brushes are registered, every brush's ColorSource receives a colour
 * computed by Resolve from its role, its default colour and the effective appearance, and matching
 * Color, corner and layout resources are written into the application resources. Brushes are bound
 * one-way to their ColorSource, so anything already holding a brush repaints without lookups being
 * redone. Loaded class handlers re-link plain Borders to scaled corner resources and flag certain
 * buttons as cards. Contrast helpers keep accents and button text readable.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using FusePlayer;
using FusePlayer.Models;

namespace FusePlayer.Services;

public static class ThemeService
{
    public static event Action? Changed;
    /// <summary>
    /// Keyed by semantic resource key; each entry keeps the role, the default colour and the
    /// binding source that drives the brush.
    /// </summary>
    private static readonly Dictionary<string,LiveBrush> BrushesByKey=new(StringComparer.Ordinal);
    /// <summary>
    /// Looked up by brush reference, so only the exact brush instances created by Register are
    /// found, never an equal-looking brush.
    /// </summary>
    private static readonly Dictionary<Brush,string> BrushRoles=new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Maps each default corner value to the first catalog key that declared it; a later key with
    /// the same radius is ignored by TryAdd.
    /// </summary>
    private static readonly Dictionary<CornerRadius,string> CornerKeys=new();
    /// <summary>
    /// Attached flag, false by default; the Button Loaded handler sets it to true for the listed
    /// Uid values.
    /// </summary>
    public static readonly DependencyProperty IsCardProperty=DependencyProperty.RegisterAttached("IsCard",typeof(bool),typeof(ThemeService),new FrameworkPropertyMetadata(false));
    public static bool GetIsCard(DependencyObject element)=>(bool)element.GetValue(IsCardProperty);
    public static void SetIsCard(DependencyObject element,bool value)=>element.SetValue(IsCardProperty,value);
    private static ResourceDictionary? _defaultResources;
    private static bool _cornerHandlerRegistered;
    private static ThemeSettings _current=new();
    internal static bool IsApplyingPalette { get; private set; }
    /// <summary>
    /// Callers get a validated copy, so changing it cannot alter the stored theme without another
    /// Apply.
    /// </summary>
    public static ThemeSettings Current=>_current.ValidatedCopy();
    public static string DisplayName(FuseTheme theme)=>theme switch
    {
        FuseTheme.Dark=>"Sombre Quabenor",FuseTheme.Oled=>"Noir OLED",FuseTheme.Light=>"Clair",FuseTheme.HighContrast=>"Contraste élevé",FuseTheme.Custom=>"Personnalisé",_=>"Sombre Quabenor",
    };
    /// <summary>
    /// Returns the cached brush, or registers it lazily from the catalog; an unknown key throws
    /// instead of creating an untracked brush.
    /// </summary>
    public static SolidColorBrush Brush(string key)
    {
        if(BrushesByKey.TryGetValue(key,out var existing))return existing.Brush;
        var token=ThemeResourceCatalog.Colors.FirstOrDefault(token=>token.Key==key);
        // FirstOrDefault yields a default entry with a null Key when nothing matches.
        if(token.Key is null)throw new ArgumentException("Unknown semantic theme resource: "+key);
        return Register(token.Key,token.PaletteKey,(Color)DefaultResources[token.Key+"Color"]);
    }
    /// <summary>
    /// The brush's Color is bound one-way to a private ColorSource; later updates assign
    /// Source.Color rather than swapping the brush, so existing references stay valid.
    /// Dictionary.Add throws if the key is already registered, which is why callers check
    /// BrushesByKey first.
    /// </summary>
    private static SolidColorBrush Register(string key,string role,Color original)
    {
        var source=new ColorSource{Color=Resolve(role,original,_current.Effective)};
        var brush=new SolidColorBrush();BindingOperations.SetBinding(brush,SolidColorBrush.ColorProperty,new System.Windows.Data.Binding(nameof(ColorSource.Color)){Source=source,Mode=System.Windows.Data.BindingMode.OneWay});
        BrushesByKey.Add(key,new(role,original,source,brush));BrushRoles.Add(brush,role);if(Application.Current is {} ownerApp)ownerApp.Resources[key]=brush;return brush;
    }
    public static void Apply(ThemeSettings settings,bool diagnostics=true)
    {
        var app=Application.Current??throw new InvalidOperationException("Theme requires the application resources.");
        // VerifyAccess throws off the UI thread. IsApplyingPalette stays true only while resources
        // are written and is reset in finally even if ApplyResources throws; Changed fires only
        // after a successful write.
        app.Dispatcher.VerifyAccess();_current=settings.ValidatedCopy();var a=_current.Effective;IsApplyingPalette=true;try{ApplyResources(app,a);}finally{IsApplyingPalette=false;}
        Changed?.Invoke();
        if(diagnostics)UiPerformanceTrace.Event("THEME_APPLIED",$"theme={_current.Selected} base={a.BaseTheme} accent={a.Accent} buffer={Brush("AccentBufferedBrush").Color}");
    }
    private static void ApplyResources(Application app,ThemeAppearance appearance)
    {
        // Registering first guarantees the next loop recolours every catalog key and the indexer
        // on the following line cannot miss.
        foreach(var token in ThemeResourceCatalog.Colors)if(!BrushesByKey.ContainsKey(token.Key))Register(token.Key,token.PaletteKey,(Color)DefaultResources[token.Key+"Color"]);
        foreach(var brush in BrushesByKey.Values)brush.Source.Color=Resolve(brush.Role,brush.Original,appearance);
        foreach(var token in ThemeResourceCatalog.Colors)app.Resources[token.Key+"Color"]=BrushesByKey[token.Key].Source.Color;
        // Scaling always starts from the default dictionary's radius, not the current application
        // value, so repeated Apply calls do not compound the factor.
        foreach(string key in ThemeResourceCatalog.Corners){CornerRadius radius=(CornerRadius)DefaultResources[key];CornerKeys.TryAdd(radius,key);app.Resources[key]=Radius(radius,appearance);}
        // Class handlers are global and cannot be removed, so they are registered only on the
        // first Apply.
        if(!_cornerHandlerRegistered)
        {
            _cornerHandlerRegistered=true;
            EventManager.RegisterClassHandler(typeof(Border),FrameworkElement.LoadedEvent,new RoutedEventHandler(BindGeneratedCorners));
            EventManager.RegisterClassHandler(typeof(Button),FrameworkElement.LoadedEvent,new RoutedEventHandler((sender,_)=>{if(sender is FrameworkElement b&&b.Uid is "LibraryPosterCard" or "LibraryPosterCardShell" or "LibraryListMediaItem" or "LibraryListMediaItemShell" or "LibraryEmbeddedPlaylistCard" or "LibraryListPlaylistItem")SetIsCard(b,true);}));
        }
        // High contrast hides the backdrop whatever the background setting; otherwise Solid gives
        // 0, MutedBackdrop 0.30 and anything else 1.
        app.Resources["ThemeBackdropOpacity"]=appearance.BaseTheme==FuseTheme.HighContrast?0d:appearance.Background switch
        {ThemeBackground.Solid=>0,ThemeBackground.MutedBackdrop=>.30,_=>1};
        app.Resources["ThemeCardBorderThickness"]=new Thickness(appearance.Cards==ThemeCardStyle.Emphasized||appearance.BaseTheme==FuseTheme.HighContrast?2:0);
        app.Resources["ThemeFocusVisualStyle"]=app.TryFindResource(appearance.BaseTheme==FuseTheme.HighContrast?"ThemeHighContrastFocusVisualStyle":"ThemeKeyboardFocusVisualStyle");
        app.Resources["ThemeKeyboardFocusBorderThickness"]=new Thickness(appearance.BaseTheme==FuseTheme.HighContrast?2:1);
    }
    /// <summary>
    /// Cached on first use; Single throws unless exactly one merged dictionary's source ends with
    /// ThemeResources.xaml.
    /// </summary>
    private static ResourceDictionary DefaultResources=>_defaultResources??=Application.Current.Resources.MergedDictionaries
        .Single(dictionary=>dictionary.Source?.OriginalString.EndsWith("ThemeResources.xaml",StringComparison.OrdinalIgnoreCase)==true);
    /// <summary>
    /// A resource reference replaces any local corner value, so the border follows later changes to
    /// that key.
    /// </summary>
    public static void BindCorner(Border border,string key)=>border.SetResourceReference(Border.CornerRadiusProperty,key);
    /// <summary>
    /// Runs on every Border load and turns a matching hard-coded radius into a live theme
    /// reference.
    /// </summary>
    private static void BindGeneratedCorners(object sender,RoutedEventArgs args)
    {
        if(sender is DispatcherObject dispatched&&!ReferenceEquals(dispatched.Dispatcher,Application.Current.Dispatcher))return;
        if(sender is not Border border||border.ReadLocalValue(Border.CornerRadiusProperty) is not CornerRadius radius)return;
        if(border is FusePlayer.Controls.ButtonChrome chrome&&chrome.Owner is { } owner&&FusePlayer.Controls.ButtonAppearance.GetVariant(owner)==FusePlayer.Controls.FuseButtonVariant.Disclosure)return;
        // Large radii of 24 or more and all-zero radii are left alone; only smaller, non-zero
        // values that exactly equal a catalog default get bound.
        if(radius.TopLeft>=24||radius.TopRight>=24||radius.BottomLeft>=24||radius.BottomRight>=24||radius==new CornerRadius(0))return;
        if(CornerKeys.TryGetValue(radius,out string? key))BindCorner(border,key);
    }
    private static CornerRadius Radius(CornerRadius radius,ThemeAppearance appearance)
    {
        // Example: a default radius of 8 becomes 0 for Square, 4 for Slight, 12.8 for Rounded and
        // stays 8 for any other value.
        double factor=appearance.Corners switch{ThemeCorners.Square=>0,ThemeCorners.Slight=>.5,ThemeCorners.Rounded=>1.6,_=>1};
        return new(radius.TopLeft*factor,radius.TopRight*factor,radius.BottomRight*factor,radius.BottomLeft*factor);
    }
    /// <summary>
    /// Special roles return early; all others start from the default colour and alpha, go through
    /// the role switch and then through later adjustments whose order matters, because each one can
    /// override the previous result.
    /// </summary>
    private static Color Resolve(string role,Color original,ThemeAppearance a)
    {
        if(role=="AccentBuffered")return BufferedAccentColor(a);
        if(role=="MenuSurface")return a.BaseTheme switch{FuseTheme.Light=>Parse("#FFFFFF"),FuseTheme.HighContrast=>Colors.Black,FuseTheme.Oled=>Parse("#121212"),_=>Parse("#242A33")};
        // Moves the menu surface 10% toward the readable icon accent.
        if(role=="MenuHover")return Mix(Resolve("MenuSurface",original,a),IconAccentColor("IconAccent",a),.10);
        if(role.StartsWith("IconAccent",StringComparison.Ordinal))return IconAccentColor(role,a);
        if(role.StartsWith("Button",StringComparison.Ordinal))return ButtonColor(role,a);
        byte alpha=original.A;
        bool light=a.BaseTheme==FuseTheme.Light;Color Pick(string dark,string bright)=>Parse(light?bright:dark);
        bool hc=a.BaseTheme==FuseTheme.HighContrast;
        bool oled=a.BaseTheme==FuseTheme.Oled;
        Color color=original;
        // A nearly invisible default overlay is kept exactly as declared.
        if(role=="OverlayBackground"&&original.A<=1)return original;
        switch(role)
        {
            case "AccentPrimary":color=Parse(a.Accent);break;
            case "AccentForeground":return IconAccentColor("IconAccent",a);
            case "FuseOrange":return IconAccentColor("IconAccent",a);
            case "TextOnAccent":
                color=light?Parse("#FFFFFF"):original;
                // Resolves the accent with the same appearance so the text colour is chosen
                // against the colour that will really be shown behind it.
                var accent=Resolve("AccentPrimary",Parse("#FF7A45"),a);
                // A changed accent or intensity picks whichever of white or black has the higher
                // contrast; the preset accent keeps its default unless contrast falls below 1.3.
                if(a.Accent!=ThemeAppearance.Preset(a.BaseTheme).Accent||a.OrangeIntensity!=1.0)
                    color=Contrast(Colors.White,accent)>=Contrast(Colors.Black,accent)?Colors.White:Colors.Black;
                else if(Contrast(color,accent)<1.3)
                    color=Contrast(Parse("#FFFFFF"),accent)>Contrast(Parse("#171C24"),accent)?Parse("#FFFFFF"):Parse("#171C24");
                break;
            case "IdentityColor":case "VideoSurface":case "ImageOverlay":case "TextOnImage":case "Shadow":return original;
            case "BackdropScrim":
                if(a.Background==ThemeBackground.Solid||hc)return Parse(light?"#F3F5F8":oled||hc?"#000000":"#11151C");
                color=light?Parse("#F3F5F8"):oled?Parse("#000000"):original;alpha=light?(byte)225:original.A;break;
            case "CardSurface":
                if(a.Cards!=ThemeCardStyle.Emphasized&&!hc)return original;
                color=hc?Parse("#000000"):Pick(oled?"#151515":"#202630","#E4E9F0");alpha=255;break;
            case "CardBorder":
                if(a.Cards!=ThemeCardStyle.Emphasized&&!hc)return original;
                color=hc?Parse("#FFFFFF"):Resolve("AccentPrimary",Parse("#FF7A45"),a);alpha=255;break;
            case "CardHover":
                color=Resolve("AccentPrimary",Parse("#FF7A45"),a);
                alpha=hc?(byte)90:a.Cards==ThemeCardStyle.None?(byte)22:a.Cards==ThemeCardStyle.Emphasized?(byte)105:original.A;break;
            case "Error":color=Pick("#FF6B73","#B51828");break;
            case "Warning":color=Pick("#FFC267","#8D5000");break;
            case "Success":color=Pick("#8CD89B","#166C32");break;
            case "TextPrimary":
                color=hc?Parse("#FFFFFF"):light?Parse("#19222C"):original;break;
            case "TextSecondary":
                color=hc?Parse("#F1F1F1"):light?Parse("#435061"):original;break;
            case "TextDisabled":
                color=Pick("#9BA3AE","#596675");break;
            case "BorderDefault":
                color=hc?Parse("#FFFFFF"):light?Parse("#8996A6"):oled?Parse("#50545A"):original;break;
            case "SurfaceHover":
                color=hc?Parse("#363636"):light?Parse("#C8D4E3"):oled?Parse("#242424"):original;break;
            case "Scrollbar":
                color=hc?Parse("#FFFFFF"):light?Parse("#617084"):original;break;
            case "BackgroundPrimary":
                color=hc||oled?Parse("#000000"):light?Parse("#F3F5F8"):original;break;
            case "BackgroundSecondary":
                color=hc||oled?Parse("#080808"):light?Parse("#E4E9F0"):original;break;
            case "DialogSurface":
                // Dialogs reuse the secondary background; with Transparency 0.2 alpha becomes
                // round(255*0.8)=204, while high contrast stays opaque.
                color=Resolve("BackgroundSecondary",original,a);alpha=hc?(byte)255:(byte)Math.Round(255*(1-a.Transparency));break;
            case "CardBackground":
                color=a.Cards switch{ThemeCardStyle.None=>Pick(oled||hc?"#000000":"#11151C","#F3F5F8"),ThemeCardStyle.Emphasized=>Pick("#303743","#DEE7F2"),_=>hc?Parse("#000000"):oled?Parse("#111111"):light?Parse("#FFFFFF"):original};break;
            case "OverlayBackground":
                color=hc?Parse("#000000"):light?Parse("#F3F5F8"):oled?Parse("#000000"):original;break;
            case "SurfacePrimary":
                color=hc?Parse("#000000"):oled?Parse("#121212"):light?Parse("#FFFFFF"):original;break;
        }
        // With Dark and normal text contrast these roles fall back to their declared defaults,
        // undoing the switch above.
        if(a.BaseTheme==FuseTheme.Dark&&a.TextContrast==ThemeTextContrast.Normal&&role is "Error" or "Warning" or "Success" or "TextDisabled" or "FuseOrange")color=original;
        if(a.BaseTheme==FuseTheme.Dark&&a.Accent=="#FF7A45"&&role=="AccentPrimary")color=original;
        // The direction depends on the base theme: in a dark theme intensity 0.8 mixes 20% toward
        // black and 1.3 mixes 30% toward white; in Light those directions are swapped.
        if(role is "FuseOrange" or "AccentPrimary"&&a.OrangeIntensity!=1)color=Mix(color,a.OrangeIntensity<1==light?Colors.White:Colors.Black,Math.Abs(a.OrangeIntensity-1));
        // High contrast text is forced to fixed values; low contrast moves text 18% toward a grey.
        // TextOnAccent is excluded so the choice made in the switch stands.
        if(role.StartsWith("Text",StringComparison.Ordinal)&&role!="TextOnAccent")
        {
            if(a.TextContrast==ThemeTextContrast.High)color=Pick("#FFFFFF",role=="TextPrimary"?"#000000":"#293441");
            else if(a.TextContrast==ThemeTextContrast.Low)color=Mix(color,Pick("#8C929F","#667180"),.18);
        }
        // Only translucent accent defaults reach this step; a custom accent or intensity is
        // darkened until white text reaches 4.5:1.
        if(hc&&role=="AccentPrimary"&&original.A<255)
            color=a.Accent==ThemeAppearance.Preset(FuseTheme.HighContrast).Accent&&a.OrangeIntensity==1?Parse("#6C5600"):ReadableSelectionSurface(color);
        // Example: a default alpha of 40 becomes round(72)=72; the result is clamped to 28..190.
        if(light&&role=="SurfaceHover"&&original.A<255){color=Parse("#526379");alpha=(byte)Math.Clamp(Math.Round(original.A*1.8),28,190);}
        // High contrast forces full opacity except for CardHover, which keeps the alpha chosen in
        // the switch.
        if(hc&&role!="Shadow"&&role!="CardHover")alpha=255;
        if(role is "SurfacePrimary" or "OverlayBackground"&&!hc)alpha=(byte)Math.Round(alpha*(1-a.Transparency));
        return Color.FromArgb(alpha,color.R,color.G,color.B);
    }
    /// <summary>
    /// Every button colour is derived from other semantic roles; accent, surface and hover are made
    /// opaque first so contrast checks see the actual painted colour.
    /// </summary>
    private static Color ButtonColor(string role,ThemeAppearance appearance)
    {
        Color Semantic(string name,string fallback)=>Resolve(name,Parse(fallback),appearance);
        Color Opaque(Color color)=>Color.FromRgb(color.R,color.G,color.B);
        // Picks white or black text, whichever has the higher contrast against the given
        // background.
        Color On(Color background)=>Contrast(Colors.White,background)>=Contrast(Colors.Black,background)?Colors.White:Colors.Black;
        Color accent=Opaque(Semantic("AccentPrimary","#FF7A45"));
        Color secondary=Opaque(Semantic("SurfacePrimary","#242A33"));
        Color secondaryHover=Opaque(Semantic("SurfaceHover","#303743"));
        return role switch
        {
            "ButtonAccentBackground" or "ButtonAccentBorder"=>accent,
            "ButtonAccentForeground" or "ButtonAccentHoverBorder"=>On(accent),
            "ButtonSecondaryBackground"=>secondary,
            "ButtonSecondaryHoverBackground"=>secondaryHover,
            "ButtonSecondaryPressedBackground"=>Mix(secondaryHover,Semantic("TextPrimary","#E8ECF2"),.12),
            "ButtonSecondaryForeground"=>Semantic("TextPrimary","#E8ECF2"),
            "ButtonSecondaryBorder" or "ButtonDisabledBorder"=>Semantic("BorderDefault","#3A414B"),
            "ButtonSecondaryHoverBorder" or "ButtonFocusBorder" or "ButtonPressedBorder"=>Semantic("AccentForeground","#FF7A45"),
            "ButtonDisabledBackground"=>Mix(secondary,Semantic("BackgroundPrimary","#11151C"),.28),
            "ButtonDisabledForeground"=>Semantic("TextDisabled","#9BA3AE"),
            "ButtonDangerBackground"=>Opaque(Semantic("Error","#FF6B73")),
            "ButtonDangerForeground"=>On(Opaque(Semantic("Error","#FF6B73"))),
            _=>throw new ArgumentException("Unknown button color role: "+role)
        };
    }
    /// <summary>
    /// Button background roles are reported as their semantic source roles; a brush that is not
    /// registered counts as AccentPrimary only if it is the very instance found under the
    /// AccentBrush resource.
    /// </summary>
    internal static string? BrushRole(Brush brush)=>BrushRoles.TryGetValue(brush,out string? role)?role switch{"ButtonAccentBackground"=>"AccentPrimary","ButtonDangerBackground"=>"Error",_=>role}:ReferenceEquals(Application.Current?.TryFindResource("AccentBrush"),brush)?"AccentPrimary":null;
    /// <summary>
    /// Works out the colour actually shown behind the button and returns the requested brush
    /// unchanged when the text already meets the minimum contrast.
    /// </summary>
    internal static Brush ButtonForeground(Brush requested,Brush background,FrameworkElement owner,double minimumContrast=4.5,bool preserveHue=false)
    {
        ThemeAppearance appearance=_current.Effective;
        if(preserveHue&&appearance.BaseTheme==FuseTheme.HighContrast)minimumContrast=Math.Max(minimumContrast,4.5);
        // Alpha-blends front over back; a front alpha of 128 uses about 50.2% of the front colour.
        Color composite(Color front,Color back)
        {
            double alpha=front.A/255.0;
            return Color.FromRgb(
                (byte)Math.Round(front.R*alpha+back.R*(1-alpha)),
                (byte)Math.Round(front.G*alpha+back.G*(1-alpha)),
                (byte)Math.Round(front.B*alpha+back.B*(1-alpha)));
        }
        Color surface=Resolve("BackgroundPrimary",Parse("#11151C"),appearance);
        var layers=new List<Color>();
        // Collects ancestor backgrounds from nearest to farthest and stops at the first opaque
        // one, since nothing behind it can show through.
        for(DependencyObject? parent=VisualTreeHelper.GetParent(owner);parent is not null;parent=VisualTreeHelper.GetParent(parent))
        {
            Brush? layerBrush=parent is Border border ? border.Background : parent is Panel panel ? panel.Background : parent is Control control ? control.Background : null;
            if(ColorOf(layerBrush) is Color layer&&layer.A>0)
            {
                layers.Add(layer);
                if(layer.A==255)break;
            }
        }
        // Walks the list backwards so the farthest layer is blended over the base background first
        // and the nearest layer last.
        for(int i=layers.Count-1;i>=0;i--)surface=composite(layers[i],surface);
        Color resolvedColor=composite(ColorOf(background)??Colors.Transparent,surface);
        Color foreground=composite(ColorOf(requested)??Colors.White,resolvedColor);
        if(Contrast(foreground,resolvedColor)>=minimumContrast)return requested;
        // With preserveHue the requested colour is tinted just far enough to pass; otherwise plain
        // white or black is returned.
        if(preserveHue)return new SolidColorBrush(ReadableTint(foreground,new[]{resolvedColor},minimumContrast));
        return Contrast(Colors.White,resolvedColor)>=Contrast(Colors.Black,resolvedColor)?Brushes.White:Brushes.Black;
    }
    /// <summary>
    /// Linear blend per channel: mixing 0 toward 255 with fraction 0.5 gives 127.5, which
    /// Math.Round rounds to 128. Alpha is dropped, so the result is always opaque.
    /// </summary>
    private static Color Mix(Color x,Color y,double fraction)=>Color.FromRgb(
        (byte)Math.Round(x.R+(y.R-x.R)*fraction),(byte)Math.Round(x.G+(y.G-x.G)*fraction),(byte)Math.Round(x.B+(y.B-x.B)*fraction));
    private static Color Parse(string hex)=>(Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Sixteen halving steps narrow the darkening fraction to within 1/65536; high always stays on
    /// the side where white text reaches 4.5:1, and it starts at pure black (contrast 21).
    /// </summary>
    private static Color ReadableSelectionSurface(Color accent)
    {
        if(Contrast(Colors.White,accent)>=4.5)return accent;
        double low=0,high=1;
        for(int i=0;i<16;i++)
        {
            double darkenFraction=(low+high)/2;
            if(Contrast(Colors.White,Mix(accent,Colors.Black,darkenFraction))>=4.5)high=darkenFraction;else low=darkenFraction;
        }
        return Mix(accent,Colors.Black,high);
    }
    private static Color ReadableAccent(Color accent,ThemeAppearance appearance,double minimumContrast=4.5)
    {
        Color[] surfaces={Resolve("BackgroundPrimary",Parse("#11151C"),appearance),Resolve("BackgroundSecondary",Parse("#080A0E"),appearance),Resolve("SurfacePrimary",Parse("#242A33"),appearance)};
        return ReadableTint(accent,surfaces,minimumContrast);
    }
    /// <summary>
    /// Picks white or black as the tint target according to which contrasts better with the weakest
    /// surface, then binary-searches the smallest mix that meets the minimum against every surface.
    /// </summary>
    private static Color ReadableTint(Color accent,Color[] surfaces,double minimumContrast)
    {
        double MinimumContrast(Color color)=>surfaces.Min(surface=>Contrast(color,surface));
        if(MinimumContrast(accent)>=minimumContrast)return accent;
        Color tintTarget=MinimumContrast(Colors.White)>=MinimumContrast(Colors.Black)?Colors.White:Colors.Black;
        double low=0,high=1;
        for(int i=0;i<16;i++)
        {
            double fraction=(low+high)/2;
            if(MinimumContrast(Mix(accent,tintTarget,fraction))>=minimumContrast)high=fraction;else low=fraction;
        }
        return Mix(accent,tintTarget,high);
    }
    internal static Color StartupArrowColor()=>ReadableTint(IconAccentColor("IconAccent",_current.Effective),new[]{Colors.Black},4.5);
    /// <summary>
    /// Reports the weaker of two ratios: accent against the primary background and accent against
    /// its own text colour.
    /// </summary>
    public static double AccentContrast(ThemeAppearance appearance)
    {var a=Resolve("AccentPrimary",Parse("#FF7A45"),appearance);return Math.Min(Contrast(a,Resolve("BackgroundPrimary",Parse("#11151C"),appearance)),Contrast(a,Resolve("TextOnAccent",Parse("#171C24"),appearance)));}
    /// <summary>
    /// Relative luminance contrast as in WCAG, with results from 1 for identical colours up to 21
    /// for white against black.
    /// </summary>
    private static double Contrast(Color x,Color y){double L(Color c)=>0.2126*C(c.R)+0.7152*C(c.G)+0.0722*C(c.B);double C(byte v){double s=v/255.0;return s<=.04045?s/12.92:Math.Pow((s+.055)/1.055,2.4);}double lx=L(x),ly=L(y);return (Math.Max(lx,ly)+.05)/(Math.Min(lx,ly)+.05);}
    /// <summary>
    /// Lightens the icon accent by 24%, or darkens it by 32% if lightening leaves it almost
    /// unchanged (below 1.1:1), then tints it to at least 1.90:1 against the surface composited
    /// over black by its own alpha.
    /// </summary>
    private static Color BufferedAccentColor(ThemeAppearance appearance)
    {
        Color accent=IconAccentColor("IconAccent",appearance);
        Color emphasized=Mix(accent,Colors.White,.24);
        if(Contrast(emphasized,accent)<1.1)emphasized=Mix(accent,Colors.Black,.32);
        Color surface=Resolve("SurfacePrimary",Parse("#96343B4A"),appearance);
        surface=Mix(Colors.Black,surface,surface.A/255.0);
        return ReadableTint(emphasized,new[]{surface},1.90);
    }
    /// <summary>
    /// Alpha is stripped before contrast work. Muted and disabled move 38% toward white and then
    /// 18% or 35% toward the surface; every other role uses the plain accent. The result is kept at
    /// 4.5:1 against three background surfaces.
    /// </summary>
    private static Color IconAccentColor(string role,ThemeAppearance appearance)
    {
        Color accent=Resolve("AccentPrimary",Parse("#FF7A45"),appearance);
        accent=Color.FromRgb(accent.R,accent.G,accent.B);
        if(role is "IconAccentMuted" or "IconAccentDisabled")
        {
            Color surface=Resolve("SurfacePrimary",Parse("#242A33"),appearance);accent=Mix(Mix(accent,Colors.White,.38),surface,role=="IconAccentDisabled"?.35:.18);
        }
        return ReadableAccent(accent,appearance,4.5);
    }
    internal static bool IsAccentIconBrush(Brush brush)=>BrushRole(brush) is "AccentPrimary" or "AccentForeground" or "FuseOrange" or "IconAccent" or "IconAccentMuted" or "IconAccentHover" or "IconAccentPressed" or "IconAccentDisabled";
    /// <summary>
    /// Disabled wins over everything, then pressed, then hovered, then muted.
    /// </summary>
    internal static string IconAccentKey(bool enabled,bool hovered=false,bool pressed=false,bool muted=false)
        =>enabled?pressed?"IconAccentPressedBrush":hovered?"IconAccentHoverBrush":muted?"IconAccentMutedBrush":"IconAccentBrush":"IconAccentDisabledBrush";
    /// <summary>
    /// A gradient is represented by its most opaque stop; empty gradients and other brush types
    /// give null.
    /// </summary>
    internal static Color? ColorOf(Brush? brush)=>brush switch
    {
        SolidColorBrush solid=>solid.Color,
        GradientBrush gradient when gradient.GradientStops.Count>0=>gradient.GradientStops.OrderByDescending(stop=>stop.Color.A).First().Color,
        _=>null
    };
    /// <summary>
    /// Raises PropertyChanged only on a real change, so reapplying an identical colour does not
    /// notify the bound brush.
    /// </summary>
    private sealed class ColorSource:INotifyPropertyChanged
    {
        private Color _color;
        public Color Color
        {
            get=>_color;
            set{if(_color==value)return;_color=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Color)));}
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
    /// <summary>
    /// Original is the default colour from the theme dictionary and is passed to Resolve on every
    /// Apply.
    /// </summary>
    private sealed record LiveBrush(string Role,Color Original,ColorSource Source,SolidColorBrush Brush);
}
