using System.Globalization;
using System.Text.RegularExpressions;
using Syncfusion.DocIO.DLS;
using Syncfusion.Drawing;

namespace Sollanex.Api.Modules.Signing;

/// <summary>A signature field found on a document.</summary>
public sealed record SignatureField(string Name, string SignerId, string FieldId);

/// <summary>An applied signature, keyed by the form field it is dropped into.</summary>
public sealed record AppliedSignature(string FieldName, byte[] Image, string SignerName,
    DateTimeOffset SignedAt);

/// <summary>Signature fields in a document: their names, finding them, and putting the signatures in their place.</summary>
public static partial class SignatureFields
{
    /// <summary>Signature fields are named <c>jural_sig_{signer}_{field}</c>.</summary>
    public const string Prefix = "jural_sig_";

    /// <summary>Empty space kept above the cell's rule for the signed image.</summary>
    public const float FieldSpaceBefore = 32f;

    /// <summary>The height the image is laid at, in pt.</summary>
    public const float SignatureHeight = 44f;

    /// <summary>The widest the image may be laid; a wider one is scaled down to this.</summary>
    public const float MaxSignatureWidth = 200f;

    /// <summary>
    /// Signer and field ids may hold letters, digits and hyphens but no underscore, so the
    /// underscore after the signer id splits the two unambiguously.
    /// </summary>
    [GeneratedRegex(@"^jural_sig_([A-Za-z0-9-]+)_([A-Za-z0-9-]+)$")]
    private static partial Regex Pattern();

    [GeneratedRegex(@"^[A-Za-z0-9-]+$")]
    public static partial Regex IdPattern();

    /// <summary>Whether the name is a signature field's.</summary>
    public static bool IsSignatureField(string? name) => name is not null && Pattern().IsMatch(name);

    /// <summary>The name of the field a signer's cell is given.</summary>
    public static string Name(string signerId, string fieldId) => Prefix + signerId + "_" + fieldId;

    /// <summary>Every signature field in the document, in the order they appear.</summary>
    public static List<SignatureField> In(WordDocument document)
    {
        var fields = document.FindAllItemsByProperty(EntityType.TextFormField, null, null)
            ?? [];
        var found = new List<SignatureField>();
        foreach (var field in fields)
        {
            // Fields without a name are skipped, as are names that do not match the pattern
            // exactly.
            if (field is WTextFormField { Name: { } name } && Pattern().Match(name) is { Success: true } m)
            {
                found.Add(new SignatureField(name, m.Groups[1].Value, m.Groups[2].Value));
            }
        }
        return found;
    }

    /// <summary>
    /// Lays each signature into its cell: the image and a small name-and-date
    /// caption replace the form field, the rule under the cell shows through. Returns
    /// the count applied.
    /// </summary>
    public static int Apply(WordDocument document, IEnumerable<AppliedSignature> signatures, TimeZoneInfo zone)
    {
        var applied = 0;
        foreach (var signature in signatures)
        {
            // A signature whose field is missing, or whose field does not sit directly in a
            // paragraph, is skipped and not counted.
            if (document.FindItemByProperty(EntityType.TextFormField, "Name", signature.FieldName) is not WTextFormField field
                || field.Owner is not WParagraph paragraph)
            {
                continue;
            }

            // The bookmark sharing the field's name is dropped so it does not outlive the field it
            // marked.
            var bookmark = document.Bookmarks.FindByName(signature.FieldName);
            if (bookmark is not null)
            {
                document.Bookmarks.Remove(bookmark);
            }

            var start = paragraph.ChildEntities.IndexOf(field);
            var end = start;
            var depth = 0;
            // Nested fields each open a level, so only the end mark seen at depth zero closes this
            // field; if none is found, only the field itself is removed.
            for (var i = start + 1; i < paragraph.ChildEntities.Count; i++)
            {
                var item = paragraph.ChildEntities[i];
                if (item is WField)
                {
                    depth++;
                    continue;
                }
                if (item is WFieldMark { Type: FieldMarkType.FieldEnd })
                {
                    if (depth == 0)
                    {
                        end = i;
                        break;
                    }
                    depth--;
                }
            }

            // The field's own marks and text leave with it; the cell's rule is a
            // border of the cell and stays.
            var format = field.CharacterFormat;
            // Removing from the end backwards keeps the lower indices valid while the range
            // shrinks.
            for (var i = end; i >= start; i--)
            {
                paragraph.ChildEntities.RemoveAt(i);
            }
            // Signature cells keep their own spacing, set explicitly; the 32pt is
            // only the renderer's stand-in for a form field's.
            if (Math.Abs(paragraph.ParagraphFormat.BeforeSpacing - FieldSpaceBefore) < 0.01f)
            {
                paragraph.ParagraphFormat.BeforeSpacing = 6f;
            }

            var picture = new WPicture(document);
            picture.LoadImage(signature.Image);
            var (width, height) = Size(picture.Width, picture.Height);
            // Aspect ratio is locked before setting both sizes, which Size has already made
            // proportional.
            picture.LockAspectRatio = true;
            picture.Width = width;
            picture.Height = height;
            picture.AlternativeText = "Signature of " + signature.SignerName;

            var caption = new WTextRange(document)
            {
                Text = "Signed by " + signature.SignerName + " · " + TimeZoneInfo.ConvertTime(signature.SignedAt, zone).ToString("d MMMM yyyy", CultureInfo.InvariantCulture),
            };
            // The caption takes the removed field's font when it had one; otherwise it falls back
            // to the paragraph default.
            if (format?.FontName is { Length: > 0 } fontName)
            {
                caption.CharacterFormat.FontName = fontName;
            }
            caption.CharacterFormat.FontSize = 8f;
            caption.CharacterFormat.TextColor = Color.FromArgb(107, 107, 107);

            var at = start;
            paragraph.ChildEntities.Insert(at++, picture);
            paragraph.ChildEntities.Insert(at++, new Break(document, BreakType.LineBreak));
            paragraph.ChildEntities.Insert(at++, caption);
            // The trailing break is added only when content follows the caption, so a cell ending
            // in the caption gets no empty line.
            if (at < paragraph.ChildEntities.Count)
            {
                paragraph.ChildEntities.Insert(at, new Break(document, BreakType.LineBreak));
            }
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// Fits the image to the signature height, scaled down to the widest allowed;
    /// a fixed size when the natural one is unknown.
    /// </summary>
    private static (float Width, float Height) Size(float naturalWidth, float naturalHeight)
    {
        if (naturalWidth <= 0 || naturalHeight <= 0)
        {
            // An image with no usable natural size is laid at 132 by 44 pt.
            return (132f, SignatureHeight);
        }
        var ratio = naturalWidth / naturalHeight;
        var height = SignatureHeight;
        // For example, a 600 by 150 image has ratio 4, giving 176 by 44; a 1000 by 100 image would
        // be 440 wide, so it becomes 200 by 20.
        var width = height * ratio;
        if (width > MaxSignatureWidth)
        {
            width = MaxSignatureWidth;
            height = width / ratio;
        }
        return (width, height);
    }

    /// <summary>Decodes a canvas data url, or returns null.</summary>
    public static byte[]? FromDataUrl(string? url)
    {
        if (url is null || !url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var marker = url.IndexOf(',');
        // Only the header before the first comma is checked, and it must end in ";base64";
        // anything else is treated as no image.
        if (marker < 0 || !url.AsSpan(0, marker).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        try
        {
            return Convert.FromBase64String(url[(marker + 1)..]);
        }
        catch (FormatException)
        {
            // The marker promises base64 and what followed was not it; read as none.
            return null;
        }
    }
}
