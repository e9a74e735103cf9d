/*
 * Builds the brushes a resource dictionary hands out for an editor's selection rectangle, pushed
 * areas, cutting line, item containers and several node kinds. Each Build method takes the
 * caller's service provider, wraps it with CreateContext, constructs one new brush and returns it
 * typed as object. Most create a SolidColorBrush whose Color is bound through a
 * DynamicResourceExtension to a color key, so the brush keeps following that key when the resource
 * is replaced; a few also fix Opacity. One method instead assembles a tiled DrawingBrush from two
 * squares and a brush looked up once. No fields are shared; each call works only on the context it
 * builds for itself.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        private partial class BrushFactory
        {
            /// <summary>
            /// Returns a new SolidColorBrush for the selection rectangle. Its color tracks the
            /// NodifyEditor.SelectionRectangleColor key, and its opacity is fixed at 0.1, so the
            /// fill stays translucent whatever alpha that color carries.
            /// </summary>
            public static object BuildSelectionRectangleBrush(IServiceProvider ctx)
            {
                // Each call builds its own context from the incoming provider, so no step below
                // touches another call's state. The markup extensions further down resolve against
                // this context.
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                // obj and brush are one instance: Opacity is set through brush, and the Bind call
                // goes through obj.
                SolidColorBrush obj = brush;
                // This push is matched by the PopParent just before the return. An exit between
                // the two would leave the brush on the context's stack.
                context.PushParent(obj);
                // Opacity multiplies the color's alpha. A fully opaque resource color is drawn at
                // 10 percent, and a color already at alpha 0.5 ends up at about 5 percent.
                brush.Opacity = 0.1;
                // The target property must be set before ProvideValue so the extension knows it is
                // producing a value for Color. It is cleared right after so that no later lookup
                // on this context sees a stale target.
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // A dynamic resource yields a binding rather than a fixed color. Once bound, the
                // brush's Color updates whenever the value stored under this key is replaced.
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "NodifyEditor.SelectionRectangleColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                // Pops the brush pushed above, so the context's stack is back where it started
                // before the brush is handed out.
                context.PopParent();
                // Every factory here returns object, so all of them share one signature regardless
                // of the brush type they build.
                return brush;
            }
            /// <summary>
            /// Builds the same kind of brush as the selection factory but sets no Opacity. The
            /// color from NodifyEditor.PushedAreaColor is therefore drawn at its own alpha.
            /// </summary>
            public static object BuildPushedAreaBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                // Here too, the target property is set and cleared around the single ProvideValue
                // call, keeping the context's target valid only while that call runs.
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    // BuildFaintPushedAreaBrush binds this same key. The two brushes differ only
                    // in opacity.
                    ResourceKey = "NodifyEditor.PushedAreaColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a second, separate brush on the PushedAreaColor key with opacity 0.2. Each
            /// brush follows later changes to that key on its own.
            /// </summary>
            public static object BuildFaintPushedAreaBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                // With a fully opaque color this paints at 20 percent, twice the selection
                // rectangle's 0.1 and a fifth of the plain pushed-area brush.
                brush.Opacity = 0.2;
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "NodifyEditor.PushedAreaColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush whose Color follows NodifyEditor.CuttingLineColor, with no
            /// opacity of its own.
            /// </summary>
            public static object BuildCuttingLineBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "NodifyEditor.CuttingLineColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Builds exactly what BuildCuttingLineBrush builds, from the same key. Each call still
            /// returns its own instance, so setting a property on one brush leaves the other
            /// unchanged.
            /// </summary>
            public static object BuildCuttingLineBrushAgain(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "NodifyEditor.CuttingLineColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to ItemContainer.BorderColor. Because the binding is
            /// dynamic, the border color can be replaced after this brush exists and the brush
            /// picks up the new value.
            /// </summary>
            public static object BuildItemContainerBorderBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "ItemContainer.BorderColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a tiled DrawingBrush that repeats a two-square checker pattern, painted with
            /// a brush looked up under ItemContainer.BorderBrush.
            /// </summary>
            public static object BuildItemContainerPatternBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                // Unlike the other factories, this brush gets its look from a nested DrawingGroup
                // and GeometryDrawing built below rather than from a single color.
                DrawingBrush brush = new DrawingBrush();
                DrawingBrush obj = brush;
                // Three parents are pushed in turn (brush, group, drawing) and popped in reverse
                // order, so the stack nests the same way the objects do.
                context.PushParent(obj);
                // The string has no percent signs, so the rect is parsed in absolute units: each
                // tile is a 24 by 24 cell starting at the origin.
                brush.DestinationRect = global::Avalonia.RelativeRect.Parse("0 0 24 24");
                // Tile repeats that 24 by 24 cell across the whole painted area instead of drawing
                // it once.
                brush.TileMode = global::Avalonia.Media.TileMode.Tile;
                DrawingBrush obj2 = obj;
                global::Avalonia.Media.DrawingGroup drawingGroup = new global::Avalonia.Media.DrawingGroup();
                global::Avalonia.Media.DrawingGroup obj3 = drawingGroup;
                context.PushParent(obj3);
                // Children is the group's own collection. The drawing is added to it only after
                // its brush and geometry are set.
                global::Avalonia.Media.DrawingCollection drawingCollection = obj3.Children;
                GeometryDrawing geometryDrawing = new GeometryDrawing();
                GeometryDrawing obj4 = geometryDrawing;
                context.PushParent(obj4);
                GeometryDrawing obj5 = obj4;
                GeometryDrawing obj6 = obj4;
                // A static resource is resolved once, at build time. This pattern keeps whatever
                // ItemContainer.BorderBrush held then and, unlike the color bindings in this
                // class, does not follow later replacement of that key.
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension staticExtension = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("ItemContainer.BorderBrush");
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> ctx2 = context;
                // The same set, provide, clear order as the color bindings, but the target is now
                // the drawing's Brush property.
                context.ProvideTargetProperty = GeometryDrawing.BrushProperty;
                object obj7 = staticExtension.ProvideValue(ctx2);
                context.ProvideTargetProperty = null;
                // The looked-up value and the drawing are passed to XamlDynamicSetters.im. obj6 is
                // the same instance as obj4.
                XamlDynamicSetters.im(obj6, obj7);
                // A GeometryGroup lets both squares share one drawing and therefore one brush.
                GeometryGroup geometryGroup = new GeometryGroup();
                // The first square spans 0 to 50 on both axes and the second spans 50 to 100.
                // Together they fill the top-left and bottom-right quarters of a 100 by 100 area
                // and leave the other two empty. The squares meet only at a corner, so they never
                // overlap.
                geometryGroup.Children.Add(new RectangleGeometry
                {
                    Rect = global::Avalonia.Rect.Parse("0 0 50 50"),
                });
                geometryGroup.Children.Add(new RectangleGeometry
                {
                    Rect = global::Avalonia.Rect.Parse("50 50 50 50"),
                });
                (obj5 as global::Avalonia.Media.GeometryDrawing).Geometry = geometryGroup;
                // Pops the GeometryDrawing. The drawing is then added to the group while the group
                // is still on the stack.
                context.PopParent();
                drawingCollection.Add((obj4 as global::Avalonia.Media.GeometryDrawing));
                // Pops the group, so only the brush remains pushed when the group becomes its
                // Drawing.
                context.PopParent();
                (obj2 as global::Avalonia.Media.DrawingBrush).Drawing = (obj3 as global::Avalonia.Media.DrawingGroup);
                // This last pop matches the first push, so the context's stack is balanced when
                // the method returns.
                context.PopParent();
                // The returned brush holds the whole drawing tree built above: group, drawing,
                // both squares and the looked-up brush.
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to ItemContainer.SelectedColor. This factory and the
            /// border factory each create a fresh brush per call.
            /// </summary>
            public static object BuildItemContainerSelectedBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                // As in every factory here, ProvideTargetProperty is non-null only for the
                // duration of the one ProvideValue call.
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "ItemContainer.SelectedColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush following Node.BackgroundColor at the color's own alpha. No
            /// opacity is fixed, unlike the grouping and knot background brushes further down.
            /// </summary>
            public static object BuildNodeBackgroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.BackgroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to Node.ContentColor.
            /// </summary>
            public static object BuildNodeContentBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                // The push comes before the lookup, so the brush is on the context's stack while
                // the dynamic resource is resolved.
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.ContentColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to Node.ForegroundColor.
            /// </summary>
            public static object BuildNodeForegroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.ForegroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to Node.HeaderForegroundColor. This key is separate from
            /// Node.ForegroundColor, so the two can be given different colors.
            /// </summary>
            public static object BuildNodeHeaderForegroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.HeaderForegroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to Node.BorderColor.
            /// </summary>
            public static object BuildNodeBorderBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.BorderColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to Node.HeaderColor.
            /// </summary>
            public static object BuildNodeHeaderBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.HeaderColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to Node.FooterColor.
            /// </summary>
            public static object BuildNodeFooterBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "Node.FooterColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                // Without this pop, the next factory that reuses the same underlying provider
                // could find an extra parent left on the stack.
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to StateNode.BackgroundColor. The StateNode keys are
            /// distinct from the Node keys, so both sets can be themed independently.
            /// </summary>
            public static object BuildStateNodeBackgroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "StateNode.BackgroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to StateNode.ForegroundColor.
            /// </summary>
            public static object BuildStateNodeForegroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "StateNode.ForegroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to StateNode.BorderColor.
            /// </summary>
            public static object BuildStateNodeBorderBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "StateNode.BorderColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to StateNode.HighlightColor, drawn at the color's own
            /// alpha.
            /// </summary>
            public static object BuildStateNodeHighlightBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "StateNode.HighlightColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a half-transparent solid brush bound to GroupingNode.BackgroundColor.
            /// </summary>
            public static object BuildGroupingNodeBackgroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                // At half opacity, an opaque group color paints at 50 percent, so whatever lies
                // beneath shows through. A color with alpha 0.5 would end up at 25 percent.
                brush.Opacity = 0.5;
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "GroupingNode.BackgroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to GroupingNode.ForegroundColor. No opacity is set, so
            /// text or glyphs painted with it are not dimmed the way the background is.
            /// </summary>
            public static object BuildGroupingNodeForegroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "GroupingNode.ForegroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to GroupingNode.HeaderColor.
            /// </summary>
            public static object BuildGroupingNodeHeaderBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "GroupingNode.HeaderColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to GroupingNode.BorderColor.
            /// </summary>
            public static object BuildGroupingNodeBorderBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "GroupingNode.BorderColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
            /// <summary>
            /// Returns a solid brush bound to KnotNode.BackgroundColor, fixed at opacity 0.5 like
            /// the grouping background.
            /// </summary>
            public static object BuildKnotNodeBackgroundBrush(IServiceProvider ctx)
            {
                XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary> context = CreateContext(ctx);
                SolidColorBrush brush = new SolidColorBrush();
                SolidColorBrush obj = brush;
                context.PushParent(obj);
                // Half opacity again: an opaque knot color paints at 50 percent, and the bound
                // color's own alpha is multiplied on top of that.
                brush.Opacity = 0.5;
                context.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var binding = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension
                {
                    ResourceKey = "KnotNode.BackgroundColor",
                }.ProvideValue(context);
                context.ProvideTargetProperty = null;
                (obj as global::Avalonia.Media.SolidColorBrush).Bind(global::Avalonia.Media.SolidColorBrush.ColorProperty, binding);
                context.PopParent();
                return brush;
            }
        }
    }
}
