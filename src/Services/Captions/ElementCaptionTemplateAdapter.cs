/*
 * Turns saved object templates that hold a single element or an element set into caption
 * templates. `TryCreate` accepts a template only if an instance of it has at least one text block.
 * For each cue, the factories then write the cue text into every text block. The element-set path
 * also runs `FitToCue` to fit the child timings to the cue's length.
 */
using Beutl.Extensibility;
using Beutl.ProjectSystem;
using Beutl.Serialization;
using Beutl.Utilities;

namespace Beutl.Editor.Services.Captions;

internal static class ElementCaptionTemplateAdapter
{
    public static CaptionTemplate? TryCreate(ObjectTemplateItem objectTemplate)
    {
        ArgumentNullException.ThrowIfNull(objectTemplate);

        ICaptionElementFactory factory;
        // Element is checked before ElementSet, and templates of any other type produce no caption
        // template.
        if (typeof(Element).IsAssignableFrom(objectTemplate.ActualType))
        {
            factory = new ElementFactory(objectTemplate);
        }
        else if (typeof(ElementSet).IsAssignableFrom(objectTemplate.ActualType))
        {
            factory = new ElementSetFactory(objectTemplate);
        }
        else
        {
            return null;
        }

        // A throwaway instance is created only to test for text blocks. The factories resolve
        // fresh instances later.
        var instance = objectTemplate.CreateInstance();
        bool supportsCaptionText = instance switch
        {
            Element element => CaptionTextUtilities.FindTextBlocks(element)
                .Any(),
            ElementSet set => set.Elements.Any(element => CaptionTextUtilities.FindTextBlocks(element)
                .Any()),
            _ => false
        };

        return supportsCaptionText
            ? CaptionTemplateDefaults.CreateFromObjectTemplate(objectTemplate, factory)
            : null;
    }

    private static void ApplyCue(Element element, CaptionCue cue)
    {
        foreach (var textBlock in CaptionTextUtilities.FindTextBlocks(element))
        {
            TextBlockCaptionTemplateAdapter.ApplyCue(textBlock, cue);
        }
    }

    /// <summary>
    /// Offsets are measured from the earliest child start. For example, take a cue length of 3s and
    /// a minimum of 1s. A text child at offset 0 with length 5s becomes 3s long. A child without
    /// text at offset 1s with length 10s is cut to 2s.
    /// </summary>
    private static void FitToCue(ElementSet set, MediaTime cueLength, MediaTime minimumLength)
    {
        var templateStart = set.Elements.Min(element => element.Start.Value);
        HashSet<MediaTime> captionLengths = set.Elements
            .Where(element => CaptionTextUtilities.FindTextBlocks(element).Any())
            .Select(element => element.Length.Value)
            .ToHashSet();

        // `ToArray` takes a snapshot because `Remove` changes `set.Elements` during the loop.
        foreach (var element in set.Elements.ToArray())
        {
            var remainingLength = cueLength - (element.Start.Value - templateStart);
            // A child counts as caption-timed when its length equals that of any text-bearing
            // child, even if it has no text itself.
            if (captionLengths.Contains(element.Length.Value))
            {
                // If too little time is left, the child is moved so it ends at the cue end. For
                // example, with a cue of 3s, a minimum of 1s and an offset of 4s, the remaining
                // time is -1s. The child then starts at 2s and lasts 1s.
                if (remainingLength < minimumLength)
                {
                    element.Start.Value = templateStart + cueLength - minimumLength;
                    remainingLength = minimumLength;
                }

                element.Length.Value = remainingLength;
            }
            else if (remainingLength <= MediaTime.Zero)
            {
                Remove(set, element);
            }
            else if (element.Length.Value > remainingLength)
            {
                element.Length.Value = remainingLength;
            }
        }
    }

    private static void Remove(ElementSet set, Element element)
    {
        set.Elements.Remove(element);
        // The removed id is also taken out of the set's groups.
        ElementGroups.RemoveIds(set.Groups, [element.Id.Value]);
    }

    private sealed class ElementFactory(ObjectTemplateItem template) : ICaptionElementFactory
    {
        public IReadOnlyList<ElementDescription> CreateElements(
            CaptionCue cue,
            CaptionElementContext context)
        {
            ArgumentNullException.ThrowIfNull(cue);
            ArgumentNullException.ThrowIfNull(context);

            return new[]
            {
                new ElementDescription(
                    MediaTime.FromTimeSpan(cue.Start),
                    context.GetCueLength(cue),
                    context.Layer,
                    new ElementSource.ElementTemplate(() =>
                    {
                        var element = ElementTemplateResolver.CreateElement(template);
                        ApplyCue(element, cue);
                        return element;
                    }))
            };
        }
    }

    private sealed class ElementSetFactory(ObjectTemplateItem template) : ICaptionElementFactory
    {
        public IReadOnlyList<ElementDescription> CreateElements(
            CaptionCue cue,
            CaptionElementContext context)
        {
            ArgumentNullException.ThrowIfNull(cue);
            ArgumentNullException.ThrowIfNull(context);

            // Unlike the single-element path, the set is built and fitted right away, and the
            // delegate returns that same instance.
            var elementSet = ElementTemplateResolver.CreateElementSet(template);
            foreach (var element in elementSet.Elements)
            {
                ApplyCue(element, cue);
            }

            FitToCue(elementSet, context.GetCueLength(cue), context.MinimumLength);
            return new[]
            {
                new ElementDescription(
                    MediaTime.FromTimeSpan(cue.Start),
                    null,
                    context.Layer,
                    new ElementSource.ElementSetTemplate(() => elementSet))
            };
        }
    }
}
