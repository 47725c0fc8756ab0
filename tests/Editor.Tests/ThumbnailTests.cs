/*
 * Exercises the library thumbnail pipeline in three ways: a static recipe registry whose Changed
 * event reports affected types, a renderer that packs an effect's animation frames into one
 * sprite-sheet bitmap, and capturing an element's drawn pixels as a thumbnail subject. Both async
 * tests share one render-services instance, and the recipe test leaves the static registry's event
 * as it found it.
 */
using Beutl;
using Beutl.Editor.Services.LibraryThumbnails;
using Beutl.Engine;
using Beutl.Graphics;
using Beutl.Graphics.Effects;
using Beutl.Graphics.Shapes;
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Editor.Tests;

public class ThumbnailTests
{
    /// <summary>
    /// Built once with the shared font manager and null as the second argument, and reused by both
    /// rendering tests.
    /// </summary>
    private static readonly SceneRenderServices s_services = new(FontManager.Instance, null);

    [Fact]
    public void Recipes_RegisterRaisesChanged_ASecondOneReplaces_AndUnloadingDropsIt()
    {
        // Gathers every type reported by Changed, so the last assertion counts raises: two
        // registrations plus the unload give three Sharpen entries.
        var changed = new List<Type>();
        void OnChanged(IReadOnlyList<Type> types) => changed.AddRange(types);
        LibraryThumbnailRecipes.Changed += OnChanged;
        try
        {
            LibraryThumbnailRecipes.Register<Sharpen>((effect, _) => effect.Radius.Value = 1);
            LibraryThumbnailRecipes.Register<Sharpen>(LibraryThumbnailSample.Text, (effect, _) => effect.Radius.Value = 2);
            Assert.Equal(LibraryThumbnailSample.Text, LibraryThumbnailRecipes.Find(typeof(Sharpen))!.Sample);

            // Reports unloading for this test class's type only, not Sharpen; the assertions below
            // still expect the Sharpen recipe gone and a third Changed entry.
            TypeUnloadNotifier.NotifyUnloading([typeof(ThumbnailTests)]);

            Assert.Null(LibraryThumbnailRecipes.Find(typeof(Sharpen)));
            Assert.Equal([typeof(Sharpen), typeof(Sharpen), typeof(Sharpen)], changed);
        }
        finally
        {
            // Changed is static, so the handler is removed even when an assertion fails, keeping
            // it from catching other tests' registrations.
            LibraryThumbnailRecipes.Changed -= OnChanged;
        }
    }

    [Fact]
    public async Task RenderAsync_PacksEveryFrameOfABuiltInEffectIntoItsCell()
    {
        // Puts the built-in recipes into the registry so the renderer finds one for Blur.
        BuiltInLibraryThumbnailRecipes.Register();

        using LibraryThumbnailSheet sheet = (await LibraryThumbnailRenderer.RenderAsync(s_services, typeof(Blur)))!;

        LibraryThumbnailLayout layout = sheet.Layout;
        Assert.Equal(48, layout.FrameCount);
        // The sheet is eight 320 by 180 cells wide, 2560 pixels, and as tall as the layout's rows;
        // six rows, for example, would give 1080.
        Assert.Equal((8 * 320, layout.Rows * 180), (sheet.Bitmap.Width, sheet.Bitmap.Height));
        for (int i = 0; i < layout.FrameCount; i++)
        {
            // Opaque pixels just inside opposite corners show each frame fills its whole cell
            // rather than leaving a transparent margin.
            PixelRect cell = layout.GetFrameRect(i);
            Assert.Equal(255, sheet.Bitmap.SKBitmap.GetPixel(cell.X + 1, cell.Y + 1).Alpha);
            Assert.Equal(255, sheet.Bitmap.SKBitmap.GetPixel(cell.X + cell.Width - 2, cell.Y + cell.Height - 2).Alpha);
        }
    }

    [Fact]
    public async Task CaptureElementAsync_CropsAnObjectToItsDrawnPixels()
    {
        var scene = new Scene();
        var element = new Element();
        element.AddObject(new RectShape
        {
            Position = { Value = new Point(100, 50) },
            Width = { Value = 400 },
            Height = { Value = 200 },
            Fill = { Value = new SolidColorBrush(Colors.White) }
        });
        scene.Children.Add(element);

        using LibraryThumbnailSubject subject = await LibraryThumbnailSubject.CaptureElementAsync(s_services, element, MediaTime.Zero);

        // The 400 by 200 rectangle drawn at (100, 50) crops to exactly its size; the effect area
        // is 96 pixels larger in each dimension.
        Assert.Equal(new PixelSize(400, 200), subject.EffectPicture!.Pixels);
        Assert.Equal(new Size(496, 296), subject.EffectArea);
    }
}
