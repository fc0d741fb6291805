/*
 * Drives LauncherForm and ClientUpdater end to end against file URLs under a fresh temporary root,
 * reading the form's private fields by reflection. Serve writes a client jar and a manifest naming
 * it, Open builds and shows the form, and Pump runs the message loop until Play is enabled again,
 * which happens once the update check or the started game has finished. xUnit builds a new
 * instance for each test, so each test gets its own root, deleted in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class LauncherTests : IDisposable
{
	/// <summary>
	/// A random folder name keeps tests from sharing server, app or updates folders.
	/// </summary>
	private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

	public LauncherTests()
	{
		Directory.CreateDirectory(Path.Combine(root, "server"));
		// The update check's completion is posted to this thread, which Pump drains.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
	}

	/// <summary>
	/// The recursive delete also removes downloaded clients and the fake runtime.
	/// </summary>
	public void Dispose() { Directory.Delete(root, true); }

	[Fact]
	public void OpenWithUnreachableServerOffersTheBundledClient()
	{
		// The manifest file is never created, so Resolve fails and the form must fall back to the
		// bundled client.
		using (var form = Open(new Uri(Path.Combine(root, "missing.json")).AbsoluteUri))
		{
			Assert.Equal("Update check unavailable. Your saved client is ready to play.", Field<Label>(form, "hint").Text);
			Assert.True(Field<Button>(form, "play").Enabled);
			Assert.Equal(Path.Combine(root, "app", "app", "Salaria.jar"), Field<string>(form, "jar"));
		}
	}

	[Fact]
	public void CheckDownloadsTheClientShowsTheNewsAndReusesTheSavedClient()
	{
		var news = "{\"title\": \"News 0\", \"url\": \"http://example.com/plain\"}, {\"title\": \"News 1\", \"url\": \"https://example.com/notes\"}";
		// Adds News 2 to News 12, thirteen items in all; the assertions expect the last one to be
		// left out and the plain http link to be dropped.
		for (int i = 2; i < 13; i++) news += ", {\"title\": \"News " + i + "\"}";
		using (var form = Open(Serve(null, news)))
		{
			var jar = Field<string>(form, "jar");
			Assert.Equal("Client 1.1.0", Field<Label>(form, "version").Text);
			Assert.Equal("Your client is up to date.", Field<Label>(form, "hint").Text);
			Assert.Equal(Path.Combine(root, "updates"), Path.GetDirectoryName(jar));
			Assert.Equal("client 1.1.0", File.ReadAllText(jar));
			var text = Field<RichTextBox>(form, "news").Text;
			Assert.Contains("News 11", text);
			Assert.DoesNotContain("News 12", text);
			Assert.Contains("https://example.com/notes", text);
			Assert.DoesNotContain("http://", text);

			// With the served jar gone, a second download would fail, so the refresh keeps the
			// same path only if Resolve finds the saved hash-named jar and skips the download.
			File.Delete(Path.Combine(root, "server", "client-1.1.0.jar"));
			Field<Button>(form, "refresh").PerformClick();
			Pump(form);
			Assert.Equal("Your client is up to date.", Field<Label>(form, "hint").Text);
			Assert.Equal(jar, Field<string>(form, "jar"));
		}
	}

	[Fact]
	public void MismatchedClientIsNotKeptAndTheLatestSavedOneIsReturned()
	{
		var updates = Directory.CreateDirectory(Path.Combine(root, "updates")).FullName;
		File.WriteAllText(Path.Combine(updates, "old.jar"), "");
		File.SetLastWriteTimeUtc(Path.Combine(updates, "old.jar"), DateTime.UtcNow.AddDays(-1));
		File.WriteAllText(Path.Combine(updates, "saved.jar"), "");
		var updater = new ClientUpdater(updates, null, delegate { }, delegate { });
		// The manifest names a hash the served jar does not have, so verification throws, and the
		// newer of the two saved jars is returned instead of the bundled name.
		Assert.Equal(Path.Combine(updates, "saved.jar"), updater.Resolve(Serve(new string('0', 64), ""), "bundled.jar"));
		Assert.IsType<InvalidDataException>(updater.LastError);
		// Two files means the temporary download was deleted in Resolve's finally block and
		// nothing was moved into place.
		Assert.Equal(2, Directory.GetFiles(updates).Length);
	}

	[Fact]
	public void PlayStartsTheRuntimeWithTheResolvedClientUntilItExits()
	{
		var javaw = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "app", "runtime", "bin")).FullName, "javaw.exe");
		// The fake runtime records its arguments in a file the test reads back, then sleeps a
		// second so the running state can be observed.
		File.WriteAllText(javaw, "#!/bin/sh\necho \"$@\" > ../args\nsleep 1\n");
		Process.Start("chmod", "+x " + javaw).WaitForExit();
		using (var form = Open(Serve(null, "")))
		{
			var play = Field<Button>(form, "play");
			play.PerformClick();
			Assert.Equal("GAME RUNNING", play.Text);
			Pump(form);
			Assert.Equal("PLAY SALARIA", play.Text);
			Assert.Equal("-Djpackage.app-version=1.0.0 -cp " + Field<string>(form, "jar") + " Application\n", File.ReadAllText(Path.Combine(root, "args")));
		}
	}

	/// <summary>Serves a client jar and a manifest naming it by file URL; sha256 null stands for the jar's own.</summary>
	private string Serve(string sha256, string news)
	{
		var jar = Path.Combine(root, "server", "client-1.1.0.jar");
		File.WriteAllText(jar, "client 1.1.0");
		// ComputeHash gives uppercase hex here, which Resolve compares without regard to case.
		using (var sha = SHA256.Create()) sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(jar))).Replace("-", "");
		var manifest = Path.Combine(root, "server", "manifest.json");
		File.WriteAllText(manifest, "{\"version\": \"1.1.0\", \"url\": \"client-1.1.0.jar\", \"sha256\": \"" + sha256 + "\", \"news\": [" + news + "]}");
		return new Uri(manifest).AbsoluteUri;
	}

	/// <summary>Creates and shows the form as Program does, then waits for its first update check.</summary>
	private LauncherForm Open(string url)
	{
		var form = new LauncherForm(Path.Combine(root, "app"), Path.Combine(root, "updates"), url);
		form.Show();
		Pump(form);
		return form;
	}

	/// <summary>Pumps events until Play is enabled: an update check or the game has ended.</summary>
	private static void Pump(LauncherForm form)
	{
		// The 20-second cap makes a stuck test fail instead of hanging.
		for (var end = DateTime.Now.AddSeconds(20); !Field<Button>(form, "play").Enabled && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
	}

	private static T Field<T>(LauncherForm form, string name)
	{
		// A renamed field makes GetField return null, so this throws NullReferenceException.
		return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}
}
