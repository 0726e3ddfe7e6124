/*
 * Supplies the values that Fluent2Theme resources and style setters ask for, with one static
 * Build_ method per value inside the nested class d. Every method first turns the IServiceProvider
 * it receives into a XamlIlContext.Context<Fluent2Theme> through CreateContext, and all later work
 * goes through that context. Most methods resolve one named key with StaticResourceExtension and
 * return the result as object. Build_329 to Build_331 instead create a SolidColorBrush and fill
 * its Color from the HyperlinkVisitedColor resource while the brush sits on the context's parent
 * stack, and Build_386 to Build_388 return a new brush made from a fixed colour value. The methods
 * never call one another.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2 {
    /// <summary>
    /// Fluent2 Theme 2.0 (prototype)
    /// </summary>
    public partial class Fluent2Theme : Styles, IResourceNode {

        private partial class d {
			/// <summary>
			/// Resolves TextOnAccentFillColorDisabledBrush through a static resource lookup. The
			/// value is fetched once, at the moment this method runs, so anything that already
			/// received it does not see a later replacement of that resource.
			/// </summary>
			public static object Build_311(IServiceProvider e){
                // CreateContext has to run before the lookup because ProvideValue below is handed
                // this context and not the raw provider e. The lookup therefore sees whatever
                // parents and services the context carries, and the same holds in every other
                // method here.
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                // The key is a plain string matched against resource dictionary keys by ordinary
                // string equality, so a change of spelling or case makes it a different key. A
                // misspelling is not caught by the C# type checker and only shows up when the
                // method runs. The result stays typed as object, so whatever the resource holds is
                // passed on without a cast to a brush.
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_312, Build_313, Build_316 and Build_317 all resolve this same key. Each still
			/// does its own lookup, so editing the key here changes only the value behind this one
			/// method.
			/// </summary>
			public static object Build_312(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_313(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_311 to Build_314 use the suffixes Disabled, Primary, Primary, Secondary.
			/// Build_315 to Build_318 repeat that order, and Build_319 starts it a third time with
			/// Disabled. A change meant for every Secondary entry has to be made in both Build_314
			/// and Build_318.
			/// </summary>
			public static object Build_314(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// This is the start of the second Disabled, Primary, Primary, Secondary run. The
			/// methods are separate entry points, so their matching keys are kept in step only by
			/// hand.
			/// </summary>
			public static object Build_315(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_316(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_317(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_318(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// This is the third Disabled entry and it closes the TextOnAccent group. The next
			/// method switches to surface and card keys.
			/// </summary>
			public static object Build_319(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextOnAccentFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// AcrylicInAppFillColorDefaultBrush and the SurfaceStrokeColorFlyoutBrush key in
			/// Build_321 appear again as the pair in Build_368 and Build_369. Changing one pair
			/// leaves the other untouched.
			/// </summary>
			public static object Build_320(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AcrylicInAppFillColorDefaultBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_321(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SurfaceStrokeColorFlyoutBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Resolves the card background key. The method has no parameters of its own beyond the
			/// provider, so what it returns depends only on the resources reachable from that
			/// provider's context.
			/// </summary>
			public static object Build_322(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="CardBackgroundFillColorDefaultBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// ControlElevationBorderBrush is looked up like the fill brushes. The return type is
			/// object, so a gradient or any other brush kind stored under this key passes through
			/// unchanged.
			/// </summary>
			public static object Build_323(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="ControlElevationBorderBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// TextFillColorPrimaryBrush is the most repeated key here. Build_340, Build_344,
			/// Build_355 to Build_357, Build_382 and Build_383 resolve it as well, each with its
			/// own call.
			/// </summary>
			public static object Build_324(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_325 to Build_328 resolve the four AccentTextFillColor keys in the order
			/// Primary, Secondary, Tertiary, Disabled. Build_384 repeats only the Primary one.
			/// </summary>
			public static object Build_325(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentTextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_326(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentTextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_327(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentTextFillColorTertiaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_328(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentTextFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Unlike the plain lookups, this method builds the brush itself and takes only its
			/// Color from the resource HyperlinkVisitedColor. The key is requested for the Color
			/// property, not for a whole brush.
			/// </summary>
			public static object Build_329(IServiceProvider e){
                // The new brush is pushed as the current parent before the lookup, so it sits at
                // the top of the context's parent stack while the resource is resolved. The
                // PopParent call at the end must pair with this push, or the stack would keep an
                // extra entry.
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);var brush=new Avalonia.Media.SolidColorBrush();context.PushParent(brush);
                // ProvideTargetProperty is set to SolidColorBrush.ColorProperty just around
                // ProvideValue, so the extension knows which property it is filling. It is cleared
                // to null straight after, so that property is recorded only for the lookup itself.
                var extension=new StaticResourceExtension(@"HyperlinkVisitedColor");context.ProvideTargetProperty = SolidColorBrush.ColorProperty;var color=extension.ProvideValue((IServiceProvider)context);context.ProvideTargetProperty = null;
                // The colour is passed to SetSolidColorBrushColor before PopParent, so the brush is
                // still the current parent at that point.
                CompiledAvaloniaXaml.XamlDynamicSetters.SetSolidColorBrushColor(brush,color);context.PopParent();
                // A new SolidColorBrush is created on every call. Two callers therefore never get
                // the same brush instance, and changing one brush's colour cannot affect another.
                return brush;
            }
			/// <summary>
			/// Build_330 follows the same steps and uses the same key as Build_329. Because each
			/// call creates its own brush, the two methods give equal but separate objects.
			/// </summary>
			public static object Build_330(IServiceProvider e){
                // The push here again comes before the lookup and has its matching PopParent on
                // the setter line. Moving the lookup above the push would resolve the colour
                // without the brush on the parent stack.
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);var brush=new Avalonia.Media.SolidColorBrush();context.PushParent(brush);
                var extension=new StaticResourceExtension(@"HyperlinkVisitedColor");context.ProvideTargetProperty = SolidColorBrush.ColorProperty;var color=extension.ProvideValue((IServiceProvider)context);context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.SetSolidColorBrushColor(brush,color);context.PopParent();
                return brush;
            }
			/// <summary>
			/// Build_331 follows the Build_329 steps and then also gives the finished brush an
			/// Opacity of 0.9.
			/// </summary>
			public static object Build_331(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);var brush=new Avalonia.Media.SolidColorBrush();context.PushParent(brush);
                var extension=new StaticResourceExtension(@"HyperlinkVisitedColor");context.ProvideTargetProperty = SolidColorBrush.ColorProperty;var color=extension.ProvideValue((IServiceProvider)context);context.ProvideTargetProperty = null;
                // Opacity is set after the colour and before PopParent, and it scales how strongly
                // the colour is painted. An opaque colour shows at 0.9 of full strength, and one
                // whose own alpha is 0.5 shows at about 0.45.
                CompiledAvaloniaXaml.XamlDynamicSetters.SetSolidColorBrushColor(brush,color);brush.Opacity=0.9;context.PopParent();
                return brush;
            }
			/// <summary>
			/// Build_332 to Build_335 resolve the SubtleFillColor keys in the order Transparent,
			/// Secondary, Tertiary, Disabled. Build_351 to Build_354 use a similar run that ends
			/// with Transparent instead of Disabled.
			/// </summary>
			public static object Build_332(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_333(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_334(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTertiaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_335(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_336 to Build_339 all resolve SubtleFillColorTransparentBrush. A caller bound
			/// to one of them is not affected when another's key is edited.
			/// </summary>
			public static object Build_336(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_337(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_338(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_339(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_340(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// This key and the three SystemControlHighlightListAccent keys in Build_346 to
			/// Build_348 are named differently from the FillColor keys around them. They are still
			/// resolved the same way and must be reachable from the context like the rest.
			/// </summary>
			public static object Build_341(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemControlBackgroundChromeMediumLowBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// TextFillColorDisabledBrush is resolved here and again in Build_358, Build_363 and
			/// Build_367.
			/// </summary>
			public static object Build_342(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_343 to Build_345 alternate between subtle fills and primary text:
			/// SubtleFillColorSecondaryBrush, TextFillColorPrimaryBrush, then
			/// SubtleFillColorTertiaryBrush.
			/// </summary>
			public static object Build_343(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_344(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_345(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTertiaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_346 to Build_348 take the Low, Medium and High variants of the list accent
			/// highlight, in that order.
			/// </summary>
			public static object Build_346(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemControlHighlightListAccentLowBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_347(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemControlHighlightListAccentMediumBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_348(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemControlHighlightListAccentHighBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_349 and Build_350 resolve the default and disabled accent fills. Each key is
			/// fetched separately, so the disabled brush does not depend on the default one.
			/// </summary>
			public static object Build_349(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentFillColorDefaultBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_350(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// This is the start of the Transparent, Secondary, Tertiary, Transparent run of subtle
			/// fills in Build_351 to Build_354.
			/// </summary>
			public static object Build_351(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_352(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_353(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTertiaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_354(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SubtleFillColorTransparentBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_355 to Build_357 resolve TextFillColorPrimaryBrush three times in a row. Each
			/// call does its own lookup through its own context.
			/// </summary>
			public static object Build_355(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_356(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_357(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// From Build_358 to Build_367 the text keys mix Disabled, Secondary and Tertiary, with
			/// TextFillColorTertiaryBrush appearing only in Build_361. Editing the key of one
			/// method changes just that one value.
			/// </summary>
			public static object Build_358(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_359(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_360(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_361(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorTertiaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_362(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_363(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_364(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_365(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_366(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorSecondaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_367(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorDisabledBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_368 and Build_369 resolve the same acrylic fill and flyout stroke pair as
			/// Build_320 and Build_321.
			/// </summary>
			public static object Build_368(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AcrylicInAppFillColorDefaultBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_369(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SurfaceStrokeColorFlyoutBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_370 to Build_373 resolve the Critical, Caution, Success and Attention
			/// background fills. Build_374 to Build_377 resolve the matching foreground fills in
			/// the same order, so the nth method of one run pairs with the nth of the other.
			/// </summary>
			public static object Build_370(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorCriticalBackgroundBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_371(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorCautionBackgroundBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_372(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorSuccessBackgroundBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_373(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorAttentionBackgroundBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// The Critical to Attention foreground run starts here and follows the order of
			/// Build_370 to Build_373. Inserting a key into only one run would break that
			/// positional match.
			/// </summary>
			public static object Build_374(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorCriticalBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_375(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorCautionBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_376(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorSuccessBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_377(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="SystemFillColorAttentionBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_378 to Build_381 all resolve TextFillColorInverseBrush, four separate lookups
			/// of one key.
			/// </summary>
			public static object Build_378(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorInverseBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_379(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorInverseBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_380(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorInverseBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_381(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorInverseBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_382(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_383(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="TextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			public static object Build_384(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="AccentTextFillColorPrimaryBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// Build_385 is the only method here that resolves CardStrokeColorDefaultBrush.
			/// </summary>
			public static object Build_385(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new StaticResourceExtension{ResourceKey="CardStrokeColorDefaultBrush"}.ProvideValue((IServiceProvider)context);
            }
			/// <summary>
			/// No resource is looked up in this method. The brush is built from a fixed colour
			/// value, so its colour does not depend on any theme resource.
			/// </summary>
			public static object Build_386(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                // Color.FromUInt32 reads its argument as one packed ARGB value. Because a new
                // brush is made on every call, Build_386, Build_387 and Build_388 hand out
                // separate instances with equal colour.
                return new SolidColorBrush(Color.FromUInt32(0xffffff));
            }
			/// <summary>
			/// This method matches Build_386 step for step. Changing the literal here affects only
			/// the brush returned from this method.
			/// </summary>
			public static object Build_387(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new SolidColorBrush(Color.FromUInt32(0xffffff));
            }
			/// <summary>
			/// This method matches Build_386 and Build_387 and again builds its brush without
			/// consulting any resource.
			/// </summary>
			public static object Build_388(IServiceProvider e){
                CompiledAvaloniaXaml.XamlIlContext.Context<Avalonia.Themes.Fluent2.Fluent2Theme> context=CreateContext(e);
                return new SolidColorBrush(Color.FromUInt32(0xffffff));
            }
        }}
}
