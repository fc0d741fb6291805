using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// <summary>
/// Fetches the update manifest and keeps the client it names in directory as &lt;sha256&gt;.jar.
/// </summary>
internal sealed class ClientUpdater
{
	private readonly string directory;
	private readonly IWebProxy proxy;
	private readonly Action<UpdateManifest> loaded;
	private readonly Action<string> status;

	/// <summary>The error of the last Resolve that fell back to the saved client, else null.</summary>
	internal Exception LastError { get; private set; }

	/// <param name="proxy">The proxy for the downloads; null uses the system's own.</param>
	internal ClientUpdater(string directory, IWebProxy proxy, Action<UpdateManifest> loaded, Action<string> status)
	{
		this.directory = directory;
		this.proxy = proxy;
		this.loaded = loaded;
		this.status = status;
	}

	/// <summary>
	/// Returns the path of the client the manifest at url names, downloading it when it is not saved
	/// yet. On failure LastError is set and the client resolved most recently is returned, else jar.
	/// </summary>
	internal string Resolve(string url, string jar)
	{
		Directory.CreateDirectory(directory);
		LastError = null;
		try
		{
			using (var web = new WebClient())
			{
				if (proxy != null) web.Proxy = proxy;
				var manifest = new JavaScriptSerializer().Deserialize<UpdateManifest>(web.DownloadString(url));
				loaded(manifest);
				var path = Path.Combine(directory, manifest.sha256.ToLowerInvariant() + ".jar");
				if (!File.Exists(path))
				{
					status("Downloading client " + manifest.version + "...");
					var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
					try
					{
						web.DownloadFile(new Uri(new Uri(url), manifest.url), temp);
						using (var sha = SHA256.Create())
						using (var stream = File.OpenRead(temp))
							if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), manifest.sha256, StringComparison.OrdinalIgnoreCase))
								throw new InvalidDataException("The downloaded client does not match the manifest's SHA-256.");
						File.Move(temp, path);
					}
					finally { File.Delete(temp); }
				}
				File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
				return path;
			}
		}
		catch (Exception ex)
		{
			LastError = ex;
			var saved = jar;
			var newest = DateTime.MinValue;
			foreach (var file in new DirectoryInfo(directory).GetFiles("*.jar"))
				if (file.LastWriteTimeUtc > newest)
				{
					newest = file.LastWriteTimeUtc;
					saved = file.FullName;
				}
			return saved;
		}
	}
}
