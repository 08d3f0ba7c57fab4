using Avalonia.Media.Imaging;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// One attachment, as a dialog shows it, with a picture of it where it is one.
/// </summary>
public sealed class AttachmentRow(FeedbackAttachment attachment)
{
	public FeedbackAttachment Attachment => attachment;

	public string Name => attachment.Name;

	/// <summary>
	/// Made once, when the row is built; only text/plain skips decoding.
	/// </summary>
	public Bitmap? Thumbnail { get; } = attachment.ContentType is "text/plain" ? null : FeedbackPictures.Thumbnail(attachment.Bytes);

	/// <summary>
	/// Any type other than PNG or JPEG is labelled text.
	/// </summary>
	public string Detail
		=> (attachment.ContentType switch { "image/png" => "PNG picture", "image/jpeg" => "JPEG picture", _ => "text" }) + ", " + FeedbackClient.Size(attachment.ByteCount);
}
