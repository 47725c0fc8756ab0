using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services.LibraryThumbnails;

internal static partial class LibraryThumbnailRenderer
{
    private sealed partial class Session
    {
        /// <summary>
        /// Renders <paramref name="scene"/> at the scale that makes its frame one thumbnail frame wide,
        /// into a transparent sheet of <paramref name="sheetSize"/>.
        /// </summary>
        private Session(SceneRenderServices services, Type type, Scene scene, Func<int, MediaTime>? timeOf, PixelSize sheetSize)
        {
            _type = type;
            _timeOf = timeOf;
            _renderer = CreateRenderer(scene, services, LibraryThumbnailLayout.FrameSize.Width / (float)scene.FrameSize.Value.Width);
            _sheet = new Bitmap(sheetSize.Width, sheetSize.Height);
        }
    }
}
