/*
 * Finds likely scene cuts in an element's source video and applies chosen cuts to the timeline as
 * splits or markers. FindVideo picks a file-backed SourceVideo whose source, speed, offset and
 * loop flag are constant and which has no enabled time controller around it. AnalyzeAsync
 * snapshots those values into a VideoCapture and runs Analyze on the thread pool. Analyze decodes
 * sampled frames, compares 32-bin luminance histograms of consecutive samples, and narrows large
 * changes down to single frames before mapping them to scene time. ApplySplit and AddMarkers each
 * make their changes in one history transaction and check cancellation before every step.
 */
using System.Collections.Immutable;
using Beutl.Animation;
using Beutl.Audio;
using Beutl.Configuration;
using Beutl.Graphics;
using Beutl.Graphics3D;
using Beutl.Language;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

// フレーム間の輝度ヒストグラム差を走査し、シーンカットの候補となる時刻と差の大きさを求める。
internal sealed class CutDetectionService
{
    // 解析に必要な値を要素から取り出したもの。
    private sealed record VideoCapture(
        string Path,
        TimeRange ClipRange,
        MediaTime Offset,
        double Speed,
        bool Loop,
        VideoDeinterlaceOptions Deinterlace,
        Rational SceneFrameRate);
    /// <summary>
    /// Used only by ApplySplit and AddMarkers to wrap their edits in transactions.
    /// </summary>
    private HistoryManager _history;
    private EditorConfig _configuration;
    /// <summary>
    /// May be null; Analyze then throws, while ApplySplit passes it to SplitCore unchanged.
    /// </summary>
    private DecoderRegistry? _decoders;

    // 解析する最大サンプル数。これを超える長さの動画はストライドを広げて間引く。
    private const int MaxSamples = 9000;

    // この差以上のサンプル間を1フレーム単位で精査する。
    private const double RefineFloor = 0.01;
    /// <summary>
    /// Histograms are normalized, so their bins sum to 1 whenever at least one pixel was read.
    /// </summary>
    private const int HistogramBins = 32;

    // ヒストグラム化で走査する画素数の上限。大きなフレームは間引いて読む。
    private const int MaxSampleWidth = 160;
    private const int MaxSampleHeight = 90;

    // デコーダーへ要求する縮小フレームの高さ。
    private const int RequestedThumbnailHeight = 90;

    /// <summary>
    /// Without decoders, analysis fails but splitting and markers can still be used.
    /// </summary>
    public CutDetectionService(HistoryManager history, EditorConfig configuration, DecoderRegistry? decoders = null)
    {
        _history = history;
        _configuration = configuration;
        _decoders = decoders;
    }

    /// <summary>
    /// Adds scene membership and lock checks on top of the video checks, which Capture does not
    /// repeat.
    /// </summary>
    internal static bool CanAnalyze(Scene scene, Element element)
    {
        return scene.Children.Contains(element)
            && !scene.IsElementLocked(element)
            && element.Length.Value > MediaTime.Zero
            && FindVideo(element) is not null;
    }

    internal static SourceVideo? FindVideo(Element element)
    {
        // 時間を制御するオブジェクトを含む要素では、ソースのオフセットが
        // タイムラインの時刻と一致しないため、検出対象から外す。
        if (HasEnabledTimeController(element))
        {
            return null;
        }

        // Only the first matching SourceVideo is used. Positive speed matters because scene times
        // are later divided by it. Each value must be constant because analysis reads it once and
        // applies it to the whole clip.
        return element.Objects
            .OfType<SourceVideo>()
            .FirstOrDefault(video => video.IsEnabled.Value
                && video.Source.Value is { } source
                && source.HasUri
                && source.Uri.IsFile
                && video.Speed.Value > 0
                && IsConstant(video.Source)
                && IsConstant(video.Speed)
                && IsConstant(video.OffsetPosition)
                && IsConstant(video.IsLoop));
    }

    private static bool HasEnabledTimeController(Element element)
    {
        return element.Objects.Any(ContainsEnabledTimeController);
    }

    /// <summary>
    /// Recurses through containers. A disabled container hides every controller inside it, even
    /// enabled ones.
    /// </summary>
    private static bool ContainsEnabledTimeController(Beutl.Engine.EngineObject obj)
    {
        if (!obj.IsEnabled.Value)
        {
            return false;
        }

        return obj switch
        {
            DrawableTimeController => true,
            DrawableGroup group => group.Children.Any(ContainsEnabledTimeController),
            DrawableDecorator decorator => decorator.Children.Any(ContainsEnabledTimeController),
            DrawableObject3D object3D => object3D.Children.Any(ContainsEnabledTimeController),
            Extrusion3D extrusion => extrusion.Children.Any(ContainsEnabledTimeController),
            SoundGroup soundGroup => soundGroup.Children.Any(ContainsEnabledTimeController),
            _ => false
        };
    }

    /// <summary>
    /// A property with an expression, or with one or more keyframes, is not constant. An animation
    /// with zero keyframes still counts as constant.
    /// </summary>
    private static bool IsConstant(IProperty property)
    {
        if (property is IExpressionProperty { HasExpression: true })
        {
            return false;
        }

        // キーフレームを1つでも持つプロパティは定数として扱わない。
        IKeyFrameAnimation? animation = property.GetKeyFrameAnimation();
        return animation?.KeyFrames is not { Count: > 0 };
    }

    /// <summary>
    /// The capture is taken on the calling thread, so the decoding task never reads element
    /// properties. A token cancelled before the task starts cancels Task.Run itself.
    /// </summary>
    internal async Task<CutDetectionResult> AnalyzeAsync(
        Scene scene,
        Element element,
        CancellationToken cancellationToken,
        IProgress<int>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        VideoCapture capture = Capture(scene, element)
            ?? throw new InvalidOperationException(Strings.CutDetection_NoVideo);
        return await Task.Run(() => Analyze(capture, cancellationToken, progress), cancellationToken)
            .ConfigureAwait(false);
    }

    private static VideoCapture? Capture(Scene scene, Element element)
    {
        SourceVideo? video = FindVideo(element);
        VideoSource? source = video?.Source.Value;
        if (source is null || !source.HasUri || !source.Uri.IsFile)
        {
            return null;
        }

        TimeRange range = element.Range;
        if (range.Duration <= MediaTime.Zero)
        {
            return null;
        }

        // Speed is stored as a percentage, so 100 becomes 1.0 and 50 becomes 0.5.
        return new VideoCapture(
            source.Uri.LocalPath,
            range,
            video.OffsetPosition.Value,
            video.Speed.Value / 100f,
            video.IsLoop.Value,
            video.GetDeinterlaceOptions(),
            scene.GetFrameRate());
    }

    private CutDetectionResult Analyze(
        VideoCapture capture,
        CancellationToken cancellationToken,
        IProgress<int>? progress)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DecoderRegistry decoders = _decoders ?? throw new InvalidOperationException(Strings.CutDetection_NoDecoder);

        MediaOptions options = new(MediaMode.Video)
        {
            IsBackground = true,
            PreferProxy = false,
            Deinterlace = capture.Deinterlace,
            VideoThumbnailHeight = RequestedThumbnailHeight
        };
        using MediaReader reader = MediaReader.Open(capture.Path, options, decoders);
        if (!reader.HasVideo)
        {
            throw new InvalidDataException(Strings.CutDetection_NoFrames);
        }

        VideoStreamInfo info = reader.VideoInfo;
        Rational rate = info.FrameRate;
        if (rate.Numerator <= 0 || rate.Denominator <= 0)
        {
            throw new InvalidDataException(Strings.CutDetection_NoFrames);
        }

        // フレーム数が取れない場合は長さから求める。
        double durationSeconds = info.Duration.ToDouble();
        // Example: NumFrames 0 and a 10 s duration at 30 fps give 300 frames.
        long frameCount = info.NumFrames > 0
            ? info.NumFrames
            : (durationSeconds > 0 ? MediaTime.FromSeconds(durationSeconds).ToFrame(rate) : 0);
        if (frameCount <= 0)
        {
            throw new InvalidDataException(Strings.CutDetection_NoFrames);
        }

        // FindVideo already requires positive speed. The floor guards the later division in
        // SceneTimeAt.
        double speed = Math.Max(capture.Speed, 0.0001);
        TimeRange clipRange = capture.ClipRange;
        // Clip length is scaled by speed into source length: a 4 s clip at speed 2.0 reads 8 s of
        // source.
        MediaTime sourceDuration = new((long)Math.Round(clipRange.Duration.Flicks * speed, MidpointRounding.AwayFromZero));
        long startFrame = capture.Offset.ToFrame(rate);
        MediaTime endOffset = capture.Offset + sourceDuration;
        long endFrameExclusive;
        // With looping, the end may pass frameCount. FrameAt wraps such frames back to the start
        // of the source.
        if (capture.Loop)
        {
            // ループ時はフレーム番号をソースの先頭へ折り返して読む。
            endFrameExclusive = startFrame + sourceDuration.ToFrame(rate);
        }
        else
        {
            // Without looping, the range is clamped to the file. Example: offset 0, 300 frames, 20
            // s of source at 30 fps gives end frame 600, clamped to 299.
            startFrame = Math.Max(0, startFrame);
            endFrameExclusive = Math.Min(frameCount - 1, endOffset.ToFrame(rate));
        }

        long availableFrames = endFrameExclusive - startFrame;
        if (availableFrames <= 0)
        {
            // An empty result still carries the clip range and scene rate.
            return new CutDetectionResult(Array.Empty<CutFrameScore>(), capture.ClipRange, capture.SceneFrameRate);
        }

        // The stride is ceil((availableFrames - 1) / 8999), at least 1. For 20000 frames: stride 3
        // and sampleCount 20002 / 3 + 1 = 6668. For 300 frames: stride 1 and 301 samples. Offsets
        // can reach availableFrames itself; FrameAt clamps or wraps those.
        int stride = (int)Math.Max(1, (availableFrames + MaxSamples - 2) / (MaxSamples - 1));
        int sampleCount = (int)((availableFrames + stride - 1) / stride) + 1;
        progress?.Report(0);

        // 読み取りと差の計算を同一パスで行い、ヒストグラムは直前の1つだけを保持する。
        List<CutFrameScore> collected = new(sampleCount);
        double[]? previousHistogram = null;
        int lastReported = 0;
        for (int index = 0; index < sampleCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long offset = (long)index * stride;
            double[] histogram = ReadHistogram(offset);
            // The first sample has no predecessor, so it scores 0.
            double distance = previousHistogram is null ? 0d : HistogramDistance(previousHistogram, histogram);

            // With stride 1 each sample is already one frame. Otherwise any pair differing by at
            // least RefineFloor is scanned frame by frame.
            long resolvedFrame = stride > 1 && previousHistogram is not null && distance >= RefineFloor
                ? Refine(offset - stride, previousHistogram, histogram)
                : offset;

            // The time comes from the refined frame, but the score stays the coarse distance
            // between the two samples.
            collected.Add(new CutFrameScore(SceneTimeAt(resolvedFrame), distance));
            previousHistogram = histogram;

            // The percent is reported only when it rises. Example: with 301 samples, the first
            // three iterations give 0 and report nothing new.
            int percent = (int)((index + 1) * 100L / sampleCount);
            if (percent > lastReported)
            {
                lastReported = percent;
                progress?.Report(percent);
            }
        }

        return new CutDetectionResult(collected, capture.ClipRange, capture.SceneFrameRate);

        // (fromOffset, fromOffset + stride] を1フレームずつ走査し、差が最大となるオフセットを返す。
        long Refine(
            long fromOffset,
            double[] fromHistogram,
            double[] toHistogram)
        {
            // 差が1点も測れなかった場合は区間の終端を返す。
            long bestOffset = fromOffset + stride;
            // Starting at -1 lets the first measured distance win, even 0. On ties the earliest
            // frame is kept.
            double bestDistance = -1;
            double[] previous = fromHistogram;
            for (long offset = fromOffset + 1; offset <= fromOffset + stride; offset++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The interval's end frame was already decoded as the next coarse sample, so its
                // histogram is reused instead of read again.
                double[] current = offset == fromOffset + stride ? toHistogram : ReadHistogram(offset);
                double distance = HistogramDistance(previous, current);

                if (distance > bestDistance)
                {
                    bestDistance = distance;
                    bestOffset = offset;
                }

                previous = current;
            }

            return bestOffset;
        }

        // Non-loop offsets start at a startFrame of 0 or more, so only the upper end needs
        // clamping.
        long FrameAt(long offset)
        {
            long raw = startFrame + offset;
            return capture.Loop ? Wrap(raw, frameCount) : Math.Min(raw, frameCount - 1);
        }

        double[] ReadHistogram(long offset)
        {
            Ref<Bitmap> frame = default;
            // Any failed read aborts the whole analysis, including reads made while refining.
            if (!reader.ReadVideo((int)FrameAt(offset), ref frame))
            {
                throw new InvalidDataException(Strings.CutDetection_NoFrames);
            }
            using (frame)
            {
                return ComputeHistogram(frame.Value);
            }
        }

        // For looping clips, offsets count from startFrame without wrapping. Otherwise the clamped
        // absolute frame minus the source offset is used. Example: offset 1 s, 30 fps, frame 60
        // gives 1 s of source, which at speed 2 lands 0.5 s after the clip start.
        MediaTime SceneTimeAt(long offset)
        {
            MediaTime sourceTime = capture.Loop
                ? MediaTime.FromFrames(offset, rate)
                : MediaTime.FromFrames(FrameAt(offset), rate) - capture.Offset;
            return capture.ClipRange.Start + new MediaTime((long)Math.Round(sourceTime.Flicks / speed, MidpointRounding.AwayFromZero));
        }
    }

    /// <summary>
    /// The % operator keeps the sign of frame, so negatives are shifted up. Example: Wrap(-1, 300)
    /// is 299.
    /// </summary>
    private static long Wrap(long frame, long count)
    {
        long result = frame % count;
        return result < 0 ? result + count : result;
    }

    /// <summary>
    /// Only the Bgra8888 copy made here is disposed; the caller's bitmap is left alone. Example:
    /// 1920x1080 gives steps of 12 and 12, so about 160x90 pixels are read.
    /// </summary>
    private static double[] ComputeHistogram(Bitmap bitmap)
    {
        Bitmap? converted = null;
        try
        {
            Bitmap source = bitmap;
            if (bitmap.ColorType != BitmapColorType.Bgra8888)
            {
                converted = bitmap.Convert(BitmapColorType.Bgra8888, colorSpace: BitmapColorSpace.Srgb);
                source = converted;
            }

            int stepX = Math.Max(1, (source.Width + MaxSampleWidth - 1) / MaxSampleWidth);
            int stepY = Math.Max(1, (source.Height + MaxSampleHeight - 1) / MaxSampleHeight);
            double[] histogram = new double[HistogramBins];
            long total = 0;
            for (int y = 0; y < source.Height; y += stepY)
            {
                Span<Pixel.Bgra8888> row = source.GetRow<Pixel.Bgra8888>(y);
                for (int x = 0; x < row.Length; x += stepX)
                {
                    ref readonly Pixel.Bgra8888 pixel = ref row[x];
                    // Rec. 709 luma weights on 0–255 channels yield a value from 0 to 1. Example:
                    // 0.5 falls into bin 16.
                    double grayscale = (0.0722 * pixel.B + 0.7152 * pixel.G + 0.2126 * pixel.R) / 255d;
                    // The clamp keeps pure white (1.0 × 32 = 32) in the last bin, 31.
                    int bin = Math.Clamp((int)(grayscale * HistogramBins), 0, HistogramBins - 1);
                    histogram[bin]++;
                    total++;
                }
            }

            if (total > 0)
            {
                for (int i = 0; i < histogram.Length; i++)
                {
                    histogram[i] /= total;
                }
            }

            return histogram;
        }
        finally
        {
            converted?.Dispose();
        }
    }

    /// <summary>
    /// Half the L1 distance between two normalized histograms ranges from 0 (identical) to 1 (no
    /// overlap). Example: if every pixel moves from bin 3 to bin 20, the sum is 2 and the distance
    /// is 1. Both arrays are expected to be the same length.
    /// </summary>
    private static double HistogramDistance(double[] left, double[] right)
    {
        double sum = 0;
        for (int i = 0; i < left.Length; i++)
        {
            sum += Math.Abs(left[i] - right[i]);
        }

        return sum * 0.5;
    }

    /// <summary>
    /// Returns false when targets cannot be resolved or no cut applies. Otherwise returns whether
    /// at least one split ran.
    /// </summary>
    internal bool ApplySplit(
        Scene scene,
        Element element,
        IReadOnlyList<MediaTime> cuts,
        bool includeLinked,
        CancellationToken cancellationToken = default)
    {
        if (!TryResolveTargets(scene, element, includeLinked, out Element[] originals))
        {
            return false;
        }

        // 検出後にロックされた要素があれば、一部だけを分割せず全体を拒否する。
        if (originals.Any(scene.IsElementLocked))
        {
            throw new InvalidOperationException(Strings.CutDetection_LockedLinked);
        }

        // 要素端から1フレーム以内のカットは短すぎる要素を作るため除外する。
        MediaTime[] applicable = cuts
            .Where(cut => originals.Any(target => ElementStructureService.LeavesAFrameOnEachSide(scene, target, cut)))
            .Distinct()
            .OrderDescending()
            .ToArray();
        if (applicable.Length == 0)
        {
            return false;
        }

        // Cuts run from latest to earliest. Targets are filtered again for each cut against each
        // original's current Start and Range, so an original that no longer spans a cut is
        // skipped.
        bool changed = false;
        _history.ExecuteInTransaction(() =>
        {
            // 1分割ごとにキャンセルを確認する。
            foreach (MediaTime cut in applicable)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Element[] targets = originals
                    .Where(target => target.Start.Value < cut && cut < target.Range.End)
                    .ToArray();
                if (targets.Length == 0)
                {
                    continue;
                }

                IEnumerable<Element> created = ElementStructureService.SplitCore(
                    scene, targets, cut, null, _configuration.AutoAdjustSceneDuration.Value, _decoders);
                // SplitCore must return one new element per target. A mismatch throws inside the
                // transaction action, which stops the remaining cuts.
                if (created.Count() != targets.Length)
                {
                    throw new InvalidOperationException(Strings.CutDetection_ShortSegment);
                }

                changed = true;
            }
        }, CommandNames.AutoSplitByCuts, cancellationToken: cancellationToken);

        return changed;
    }

    /// <summary>
    /// Cuts are rounded to scene frames. Times already held by unpinned markers are skipped, and so
    /// are repeats within cuts, because HashSet.Add returns false for them. Pinned markers never
    /// block a new one. Returns the number of markers added.
    /// </summary>
    internal int AddMarkers(Scene scene, IReadOnlyList<MediaTime> cuts, CancellationToken cancellationToken = default)
    {
        Rational rate = scene.GetFrameRate();
        HashSet<MediaTime> existing = scene.Markers
            .Where(marker => !marker.IsPinned)
            .Select(marker => marker.Time.Value.RoundToFrame(rate))
            .ToHashSet();
        MediaTime[] markers = cuts
            .Select(cut => cut.RoundToFrame(rate))
            .Where(time => existing.Add(time))
            .Order()
            .ToArray();
        if (markers.Length == 0)
        {
            return 0;
        }

        _history.ExecuteInTransaction(() =>
        {
            foreach (MediaTime time in markers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                scene.Markers.Add(new SceneMarker(time, Strings.CutDetection_MarkerName));
            }
        }, CommandNames.AddMarker, cancellationToken: cancellationToken);

        return markers.Length;
    }

    /// <summary>
    /// Returns false when the element is outside the scene or the scene has no Uri. Without a
    /// group, or without includeLinked, only the element itself is a target. Otherwise every scene
    /// child whose Id is in the group is a target.
    /// </summary>
    private static bool TryResolveTargets(Scene scene, Element element, bool includeLinked, out Element[] originals)
    {
        originals = [];
        if (!scene.Children.Contains(element) || scene.Uri is null)
        {
            return false;
        }

        ImmutableHashSet<Guid>? linked = includeLinked
            ? scene.FindGroup(element.Id.Value)
            : null;
        originals = linked is null
            ? [element]
            : scene.Children.Where(e => linked.Contains(e.Id.Value)).ToArray();
        return true;
    }
}
