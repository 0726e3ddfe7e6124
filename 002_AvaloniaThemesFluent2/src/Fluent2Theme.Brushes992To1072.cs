/*
 * Supplies the values for a set of theme resources, one static builder method per resource, each
 * taking the caller's IServiceProvider and returning a plain object. Build_992 is the only one
 * that constructs a value: it makes a new two-stop vertical LinearGradientBrush on every call.
 * Every other builder wraps the provider with CreateContext and hands that context to a
 * StaticResourceExtension, which resolves a brush by string key and returns it. Keyed builders
 * depend on those keys already being reachable from the context when they run. The builders share
 * no fields, so they can be called in any order.
 */
using Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Dialogs;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Avalonia.Themes.Fluent2
{
	public partial class Fluent2Theme : Avalonia.Styling.Styles, Avalonia.Controls.IResourceNode
	{
		private partial class ResourceBuilders
		{
			/// <summary>
			/// Returns a newly built brush on each call, so no two callers share the brush or its
			/// GradientStops collection, and changing one result leaves the others alone.
			/// </summary>
			public static object Build_992(System.IServiceProvider param)
			{
				// The context is built here for uniformity with the keyed builders below; the
				// brush itself takes nothing from the provider.
				var __context = CreateContext(param);
				// Relative points are fractions of the painted element's bounds, so (0,0) to (0,1)
				// runs straight down the full height. For a control 40 units tall, offset 0 maps
				// to y = 0, offset 1 to y = 40, and y = 20 gets an even blend of the two stop
				// colors.
				var brush = new Avalonia.Media.LinearGradientBrush(){StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.0, 1.0, RelativeUnit.Relative)};
				// A second name for the same instance, not a copy, so stops added through it land
				// on the brush that is returned.
				var gradient = brush;
				// FromUInt32 unpacks the value as alpha, red, green and blue in that order, one
				// byte each from the high byte down. This stop fixes the color at the top edge.
				gradient.GradientStops.Add(new Avalonia.Media.GradientStop(){Color = Avalonia.Media.Color.FromUInt32(201326592u), Offset = 0.0});
				// The stop at offset 1.0 fixes the bottom-edge color. With exactly two stops at 0
				// and 1, every point between is a linear mix of these two colors.
				gradient.GradientStops.Add(new Avalonia.Media.GradientStop(){Color = Avalonia.Media.Color.FromUInt32(0u), Offset = 1.0});
				// Returned typed as object so that all builders in this class share one signature,
				// whatever value each produces.
				return brush;
			}

			/// <summary>
			/// Every builder from here to the end does the same three things: it wraps the
			/// provider, names one key, and returns whatever the lookup yields for that key.
			/// </summary>
			public static object Build_993(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// A static lookup resolves the key once, when this method runs, against the
				// resources reachable from the context. The returned object does not follow later
				// changes to that resource, so a resource that needs to update live needs a
				// different kind of lookup.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			/// <summary>
			/// The key string is matched exactly as written. Renaming a resource where it is
			/// defined means changing the string here and in every other builder that uses it.
			/// </summary>
			public static object Build_994(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SolidBackgroundFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_995(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// This is the only divider-stroke key in this set, so a change to that resource
				// affects what this builder returns and nothing else here.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "DividerStrokeColorDefaultBrush"}.ProvideValue(__context);
			}

			public static object Build_996(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Several builders resolve this same key, each with its own lookup, so the same
				// key is resolved separately for each of them.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_997(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Same lookup shape as above with a different key. The same secondary and tertiary
				// keys recur in later builders, each looked up on its own.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_998(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// If the key cannot be found from the context, this method produces no brush, so
				// the resource must be defined somewhere the context can reach.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTertiaryBrush"}.ProvideValue(__context);
			}

			public static object Build_999(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Another independent lookup of the transparent subtle fill key. Pointing this one
				// at a different key leaves the other builders using that key unchanged.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1000(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1001(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Resolves the tertiary subtle fill key; the key text matches Build_998 character
				// for character, which is what makes the two return the same resource.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTertiaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1002(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1003(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1004(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Text-fill builders follow here. The primary, secondary and disabled keys repeat
				// in later runs, and each call performs its own lookup.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1005(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Shares its key with the builder just above. The two are separate methods, so
				// each can be repointed without touching the other.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1006(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Resolves the secondary text key. Its result depends only on that key and the
				// context passed in, not on any earlier builder having run.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1007(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Resolves the disabled text key. Like every keyed builder, it never throws away
				// or replaces the object the lookup returns.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1008(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1009(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1010(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1011(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Same disabled text key as Build_1007. Neither builder caches its result, so each
				// call looks the key up again.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1012(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Starts a run of eight consecutive builders, up to Build_1019, that all resolve
				// the same transparent subtle fill key.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1013(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1014(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1015(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1016(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Still part of that run of eight. A builder whose key should differ is changed by
				// editing its string alone.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1017(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1018(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1019(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1020(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The pattern of primary, primary, secondary and disabled text keys starts again
				// here, in the same order as in Build_1004 through Build_1007.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1021(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1022(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1023(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Disabled text key again; its result is whatever that resource holds at the
				// moment of the lookup.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1024(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The text key pattern repeats a third time here, this time with only the primary
				// and secondary keys before the subtle fills return.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1025(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1026(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1027(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Secondary subtle fill, followed by the tertiary and then three transparent ones,
				// each resolved independently.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1028(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTertiaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1029(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1030(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1031(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "SubtleFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1032(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Three consecutive primary text lookups are followed by one disabled lookup.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1033(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1034(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1035(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1036(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Starts eight consecutive builders, through Build_1043, that all resolve the
				// transparent control fill key.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1037(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1038(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1039(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1040(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Inside the run of eight transparent control fill builders; apart from the method
				// name, it is the same as its neighbours.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1041(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1042(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1043(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlFillColorTransparentBrush"}.ProvideValue(__context);
			}

			public static object Build_1044(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The strong stroke keys come in pairs here: two lookups of the default key, then
				// two of the disabled key.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlStrongStrokeColorDefaultBrush"}.ProvideValue(__context);
			}

			public static object Build_1045(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlStrongStrokeColorDefaultBrush"}.ProvideValue(__context);
			}

			public static object Build_1046(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Disabled strong stroke. This is an ordinary key lookup, and this method makes no
				// choice based on any control's state.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlStrongStrokeColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1047(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlStrongStrokeColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1048(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The alternate control fill keys follow in order: secondary, tertiary,
				// quarternary, disabled, one builder each.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlAltFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1049(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlAltFillColorTertiaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1050(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The key is matched exactly as written here, so it must match the definition's
				// spelling character for character.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlAltFillColorQuarternaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1051(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlAltFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1052(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The four accent fill keys in the order default, secondary, tertiary, disabled.
				// The same four are repeated in Build_1056 to Build_1059.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorDefaultBrush"}.ProvideValue(__context);
			}

			public static object Build_1053(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1054(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorTertiaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1055(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Disabled accent fill. Its result comes from the resource as defined, and this
				// method applies no further change.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1056(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// The second pass over the four accent keys, again as independent lookups.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorDefaultBrush"}.ProvideValue(__context);
			}

			public static object Build_1057(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorSecondaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1058(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorTertiaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1059(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentFillColorDisabledBrush"}.ProvideValue(__context);
			}

			public static object Build_1060(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Four builders in a row, through Build_1063, resolve the primary text-on-accent
				// key.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextOnAccentFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1061(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextOnAccentFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1062(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextOnAccentFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1063(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "TextOnAccentFillColorPrimaryBrush"}.ProvideValue(__context);
			}

			public static object Build_1064(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Four consecutive circle elevation border lookups. The returned object is
				// whatever that resource holds, not necessarily a solid brush.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "CircleElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1065(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "CircleElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1066(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "CircleElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1067(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "CircleElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1068(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Three consecutive accent control elevation border lookups, each resolved from
				// the context passed to that call.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentControlElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1069(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentControlElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1070(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "AccentControlElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1071(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Resolves the plain control elevation border key, which appears only once in this
				// set.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "ControlElevationBorderBrush"}.ProvideValue(__context);
			}

			public static object Build_1072(System.IServiceProvider param)
			{
				var __context = CreateContext(param);
				// Resolves the default card background fill key, used only by this builder here.
				return new Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(){ResourceKey = "CardBackgroundFillColorDefaultBrush"}.ProvideValue(__context);
			}
		}
	}
}
