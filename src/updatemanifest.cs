/// <summary>The update server's JSON manifest; the fields mirror its keys.</summary>
internal sealed class UpdateManifest
{
	public string version, url, sha256;
	public NewsItem[] news;
}

internal sealed class NewsItem
{
	public string title, date, body, url;
}
