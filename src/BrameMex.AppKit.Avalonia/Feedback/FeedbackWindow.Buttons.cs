using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

public partial class FeedbackWindow : Window
{
	private void ShowResult()
	{
		// Set before every call, by a send that was sent or saved, or by Save.
		var r = _result!;
		if (r.IsSent)
		{
			ResultMark.Background = FeedbackTheme.Lookup(this, "Ok") as IBrush;
			ResultMarkPath.Data = Geometry.Parse("M3,9 L7,13 L15,4");
			ResultHeading.Text = "Sent. Thank you.";
			// Sent is set whenever IsSent is.
			ResultTicket.Text = r.Sent!.Ticket;
			ResultTicket.IsVisible = true;
			ResultText.Text = "Follow it on its page, or in Feedback, My feedback, where BrameMex's replies appear.";
			// The same test as ResultLink_Click's, so the row is offered only for a link that the
			// click will open.
			bool webLink = Uri.TryCreate(r.Sent.StatusUrl, UriKind.Absolute, out var statusLink)
				&& (statusLink.Scheme == Uri.UriSchemeHttps || statusLink.Scheme == Uri.UriSchemeHttp);
			ResultLinkText.Text = webLink ? "Open the ticket's page on " + statusLink!.Host : "";
			ResultLinkRow.IsVisible = webLink;
			CopyTicketButton.IsVisible = true;
		}
		else
		{
			ResultMark.Background = FeedbackTheme.Lookup(this, "Warn") as IBrush;
			ResultMarkPath.Data = Geometry.Parse("M9,3 L9,10 M9,13 L9,15");
			ResultHeading.Text = "Saved to send later";
			ResultTicket.IsVisible = false;
			// The error's own words come first, and then the note about keeping it.
			string why = r.Error is { } error ? error.Message.TrimEnd() + " " : "";
			ResultText.Text = why + "The report is kept on this " + FeedbackWords.Pc + " and goes the next time a BrameMex program starts, or from Feedback, My feedback, Send them now.";
			ResultLinkRow.IsVisible = false;
			CopyTicketButton.IsVisible = false;
		}
		ShowPane("result");
	}

	// --- The form's buttons ---

	private async void Send_Click(object? sender, RoutedEventArgs e) => await SendAsync();

	private void Preview_Click(object? sender, RoutedEventArgs e) => ShowPreview();

	private void Back_Click(object? sender, RoutedEventArgs e) => ShowPane("form");

	private void Save_Click(object? sender, RoutedEventArgs e)
	{
		var report = BuildReport();
		if (report is null) return;
		// Run only for its check. A report over the limits is refused here and never kept, as it
		// could never be sent later.
		try { FeedbackClient.CheckAndSerialize(report, Limits); }
		catch (FeedbackException ex) { ShowProblem(ex.Message); return; }
		var path = _svc.SaveForLater(report);
		_result = new DeliveryResult(null, path, null);
		ShowResult();
	}

	private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

	// The result pane's close button: the report is already sent or already kept.
	private void Close_Click(object? sender, RoutedEventArgs e) => Close();

	private void Privacy_Click(object? sender, RoutedEventArgs e) => _svc.OpenPrivacy();

	// Opens the list of this reader's reports; the form closes beneath it.
	private void Mine_Click(object? sender, RoutedEventArgs e)
	{
		_svc.OpenMine();
		Close();
	}

	private async void CopyPreview_Click(object? sender, RoutedEventArgs e)
		=> await TrySetClipboard(PreviewText.Text ?? "");

	private async void CopyTicket_Click(object? sender, RoutedEventArgs e)
		=> await TrySetClipboard(_result?.Sent?.Ticket ?? "");

	// A clipboard in use by another process can refuse. Copying is only a help besides
	// the visible text, so a refusal is logged and otherwise let by.
	private async Task TrySetClipboard(string text)
	{
		// A window with no clipboard copies nothing, and says nothing of it.
		try { if (Clipboard is { } clipboard) await clipboard.SetTextAsync(text); }
		catch (Exception failure) { _svc.Log("feedback: the clipboard could not be set: " + failure.Message); }
	}

	// The ticket's page opens in the browser, only for an http or https address.
	private async void ResultLink_Click(object? sender, RoutedEventArgs e)
	{
		if (_result?.Sent?.StatusUrl is not { } url || !Uri.TryCreate(url, UriKind.Absolute, out var target)
			|| (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp))
			return;
		try
		{
			if (!await Launcher.LaunchUriAsync(target))
				_svc.Log("feedback: could not open the ticket's page: the system has no browser for it");
		}
		catch (Exception failure) { _svc.Log("feedback: could not open the ticket's page: " + failure.Message); }
	}

	private void AddPictures_Click(object? sender, RoutedEventArgs e)
	{
		ShowProblem(null);
		var pictures = _svc.TakePictures();
		if (pictures.Count == 0) { ShowProblem("No window of this program could be drawn."); return; }
		AddPictures(pictures);
	}

	private async void AddFile_Click(object? sender, RoutedEventArgs e)
	{
		ShowProblem(null);
		// Empty, so a picker that throws leaves nothing to add.
		IReadOnlyList<IStorageFile> picked = [];
		try
		{
			picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = "Add a picture or a text file",
				AllowMultiple = true,
				FileTypeFilter =
				[
					new FilePickerFileType("Pictures and text (*.png;*.jpg;*.jpeg;*.txt;*.log)")
					{
						Patterns = ["*.png", "*.jpg", "*.jpeg", "*.txt", "*.log"],
						AppleUniformTypeIdentifiers = ["public.png", "public.jpeg", "public.plain-text", "com.apple.log"],
						MimeTypes = ["image/png", "image/jpeg", "text/plain"]
					},
					FilePickerFileTypes.All
				]
			});
		}
		catch (Exception failure) { ShowProblem("The file picker could not open: " + failure.Message); return; }

		var limits = Limits;
		foreach (var file in picked)
		{
			// Tested before each file, so the count never passes MaxAttachments; the files still
			// to come are dropped with one notice.
			if (_files.Count >= limits.MaxAttachments)
			{
				ShowProblem("At most " + limits.MaxAttachments + " files can go with a report.");
				break;
			}
			var name = file.Name;
			try
			{
				var bytes = await ReadPicked(file);
				// Null means over LargestFile. Its size comes from a second ask, for the notice.
				if (bytes is null) { ShowProblem("\"" + name + "\" is " + FeedbackClient.Size(await SizeOf(file)) + ", too large to send."); continue; }
				var attachment = FeedbackAttachment.FromBytes(name, bytes);
				// Recomputed for each file from what is already in the list, so the total stays
				// within MaxAttachmentBytes.
				long free = limits.MaxAttachmentBytes - _files.Sum(f => f.Attachment.ByteCount);
				if (attachment.ByteCount > free)
				{
					// A picture is made smaller until it fits what is left; anything else
					// is said not to fit.
					var shrunk = attachment.ContentType == "text/plain" ? null : FeedbackPictures.Fit(name, bytes, free);
					if (shrunk is null)
					{
						ShowProblem("\"" + name + "\" does not fit in what is left of the " + FeedbackClient.Size(limits.MaxAttachmentBytes) + " for files.");
						continue;
					}
					// The smaller picture can come back under a different name.
					attachment = FeedbackAttachment.FromBytes(shrunk.Value.Name, shrunk.Value.Bytes);
				}
				_files.Add(new AttachmentRow(attachment));
			}
			catch (FeedbackException failure) { ShowProblem(failure.Message); }
			catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
			{
				ShowProblem("\"" + name + "\" could not be read: " + failure.Message);
			}
		}
	}

	// A picked file on disk is read within the size cap, and a bigger one is refused from
	// its length without its bytes being read.
	private static async Task<byte[]?> ReadPicked(IStorageFile file)
	{
		if (file.TryGetLocalPath() is { } path)
		{
			var info = new FileInfo(path);
			// The length is tested before anything is read.
			return info.Length > LargestFile ? null : await File.ReadAllBytesAsync(path);
		}
		await using var stream = await file.OpenReadAsync();
		// A stream that cannot tell its length is copied in 80 KiB pieces and dropped once past
		// the cap, so no more than 50,000,000 + 81,920 bytes are held.
		if (stream.CanSeek && stream.Length > LargestFile) return null;
		using var memory = new MemoryStream();
		var copy = new byte[80 * 1024];
		int got;
		while ((got = await stream.ReadAsync(copy)) > 0)
		{
			memory.Write(copy, 0, got);
			if (memory.Length > LargestFile) return null;
		}
		return memory.ToArray();
	}

	// The length of a picked file the read would not take, for a size notice that names
	// it; a size the store will not give reads as just above the cap.
	private static async Task<long> SizeOf(IStorageFile file)
	{
		// A size the store does not give, or a failed ask, is reported as LargestFile + 1.
		try { return (long)((await file.GetBasicPropertiesAsync()).Size ?? LargestFile + 1); }
		catch (Exception) { return LargestFile + 1; }
	}

	private void Remove_Click(object? sender, RoutedEventArgs e)
	{
		// Each row's remove button carries its row in Tag.
		if ((sender as Control)?.Tag is AttachmentRow row) _files.Remove(row);
		ShowProblem(null);
	}

	// Whether the window is on a screen of the desktop.
	private bool OnAScreen() => FeedbackTheme.OnAScreen(this);

	protected override void OnClosing(WindowClosingEventArgs e)
	{
		base.OnClosing(e);
		// A quiet or finished window, or a close something else already refused, goes without a
		// question.
		if (_quiet || IsDone || e.Cancel) return;
		// Only a close by the user asks; any other close reason, such as the app shutting down,
		// goes through.
		if (e.CloseReason != WindowCloseReason.WindowClosing) return;
		// No close while a send is under way.
		if (_busy) { e.Cancel = true; return; }
		// An empty title and body leave nothing to lose.
		if ((TitleBox.Text ?? "").Trim().Length == 0 && (BodyBox.Text ?? "").Trim().Length == 0)
			return;
		// A window on no screen cannot host the question; it closes without asking.
		if (!OnAScreen()) return;
		// The close is refused now and asked about afterwards; a yes closes through CloseQuietly,
		// whose _quiet lets the second OnClosing pass.
		e.Cancel = true;
		// Repeated closes while the question is open do not stack more questions.
		if (!_asking) _ = AskToClose();
	}

	private async Task AskToClose()
	{
		_asking = true;
		try
		{
			if (await FeedbackDialog.Ask(this, "Close without sending? What you wrote is not kept.", Title ?? "Feedback"))
				CloseQuietly();
		}
		catch (Exception failure) { _svc.Log("feedback: the close question failed: " + failure.Message); }
		finally { _asking = false; }
	}
}
