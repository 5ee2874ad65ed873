namespace Ralvadex.Messenger.Core.Channel;

/// <summary>
/// Ссылка на видео — карточка серчбокса с обложкой и встраиваемым плеером.
/// </summary>
/// <param name="Provider">youtube | rutube | vk | yandex</param>
/// <param name="VideoId">Идентификатор видео у провайдера.</param>
/// <param name="Url">Нормализованный канонический URL.</param>
public sealed record ChannelVideoRef(string Provider, string VideoId, string Url)
{
	/// <summary>Подпись хоста для карточки.</summary>
	public string HostLabel => Provider switch
	{
		"youtube" => "YouTube",
		"rutube" => "RuTube",
		"vk" => "VK Видео",
		"yandex" => "Яндекс Видео",
		_ => "",
	};

	/// <summary>Видео проигрывается прямо в карточке.</summary>
	public bool PlaysInCard => Provider is "youtube" or "rutube" or "vk";

	/// <summary>Имя logo-файла провайдера.</summary>
	public string LogoFile => Provider switch
	{
		"youtube" => "youtube.svg",
		"rutube" => "rutube.png",
		"vk" => "vkvideo.png",
		"yandex" => "yavideo.webp",
		_ => "",
	};

	/// <summary>URL плеера для <c>iframe.src</c>.</summary>
	public string EmbedUrl => Provider switch
	{
		"rutube" => $"https://rutube.ru/play/embed/{VideoId}?autoplay=1",
		"vk" => VkEmbed(VideoId),
		"yandex" => $"https://yandex.ru/video/preview/{VideoId}",
		_ => $"https://www.youtube.com/embed/{VideoId}?autoplay=1&playsinline=1&rel=0",
	};

	/// <summary>Канонический origin провайдера для страницы с плеером.</summary>
	public string EmbedBase => Provider switch
	{
		"rutube" => "https://rutube.ru/",
		"vk" => "https://vk.com/",
		_ => "https://www.youtube.com/",
	};

	private static string VkEmbed(string videoId)
	{
		// Split at the first underscore only: "-123_456_7" gives oid "-123" and id "456_7".
		// Without an underscore the whole value becomes oid and id stays empty.
		var parts = videoId.Split('_', 2, StringSplitOptions.None);
		var oid = parts.Length > 0 ? parts[0] : "";
		var id = parts.Length > 1 ? parts[1] : "";
		return $"https://vk.com/video_ext.php?oid={oid}&id={id}&hd=2&autoplay=1";
	}

	/// <summary>Обложка: сохранённая, если она разрешена для провайдера, иначе
	/// стандартная обложка провайдера (или null).</summary>
	public string Poster(string stored)
	{
		// A null value is treated as empty, and the trimmed value is what gets checked and
		// returned.
		var s = (stored ?? "").Trim();
		if (ChannelVideoUrl.ThumbnailAllowed(Provider, s))
			return s;
		// VK and Yandex have no standard cover here, so the result is null.
		return Provider switch
		{
			"youtube" => $"https://i.ytimg.com/vi/{VideoId}/hqdefault.jpg",
			"rutube" => $"https://preview.rutube.ru/preview/{VideoId}.webp",
			_ => null,
		};
	}

	/// <summary>HTML-страница с плеером во весь размер (iframe на <see cref="EmbedUrl"/>).</summary>
	public string EmbedShell()
	{
		// Encoding is needed because the URL sits inside a double-quoted attribute; "&" becomes
		// "&amp;", which the browser decodes back before loading.
		var src = System.Net.WebUtility.HtmlEncode(EmbedUrl);
		// Zero margins and hidden overflow let the iframe fill the whole viewport.
		return "<!DOCTYPE html><html><head><meta name=\"viewport\" "
			+ "content=\"width=device-width, initial-scale=1, maximum-scale=1\">"
			+ "<style>html,body{margin:0;padding:0;width:100%;height:100%;background:#000;overflow:hidden}"
			+ "iframe{display:block;width:100%;height:100%;border:0}</style></head><body>"
			+ "<iframe src=\"" + src + "\" "
			+ "allow=\"fullscreen; encrypted-media; picture-in-picture\" allowfullscreen>"
			+ "</iframe></body></html>";
	}
}
