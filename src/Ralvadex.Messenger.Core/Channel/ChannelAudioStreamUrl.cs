using System.Text.RegularExpressions;

namespace Ralvadex.Messenger.Core.Channel;

/// <summary>
/// Канонический URL потоковой музыки — третий вид результата
/// превью-серчбокса: тот же карточечный flow, что у видео
/// (<see cref="ChannelVideoRef"/>), но со своим набором сервисов.
/// Только allowlist хостов и форм канонических страниц.
///
/// Форматы канонических URL:
/// - Zvuk: <c>https://zvuk.com/{track|release|playlist|artist|abook|podcast|selection}/{id}</c>
/// - Яндекс Музыка: хосты <c>music.yandex.*</c> (ru/by/kz/com), пути
///   <c>/track/{id}</c>, <c>/album/{id}</c>, вложенные
///   <c>/album/{id}/track/{id}</c>, <c>/artist/{id}</c> и
///   <c>/users/{user}/playlists/{kind}</c>
/// - Spotify: <c>https://open.spotify.com/{track|episode|album|playlist}/{22-символьный-id}</c>
///   (<c>/intl-ru/album/...</c> тоже встречается)
/// - VK Музыка: <c>https://m.vk.com/music/playlist/{owner_id}_{id}_{access_key}</c>
///   или <c>https://vk.com/audio{owner_id}_{id}_{access_key}</c>
///
/// Хост нормализуется, если под <c>www.</c>; URL собирается заново в
/// каноническом виде, без меток вроде <c>ref=channel</c>/<c>utm_source</c>.
/// </summary>
public static class ChannelAudioStreamUrl
{
	/// <summary>
	/// Candidate links inside free text: an https run up to whitespace, angle bracket or quote. The
	/// exact parse then decides which one counts.
	/// </summary>
	private static readonly Regex EmbeddedHttps =
		new(@"https://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex ZvukItem =
		new(@"/(track|release|playlist|artist|abook|podcast|selection)/(\d+)", RegexOptions.Compiled);

	/// <summary>
	/// Checked before YandexTrack because "/track/(\d+)" also matches inside "/album/1/track/2" and
	/// would drop the album id.
	/// </summary>
	private static readonly Regex YandexAlbumTrack =
		new(@"/album/(\d+)/track/(\d+)", RegexOptions.Compiled);
	private static readonly Regex YandexTrack = new(@"/track/(\d+)", RegexOptions.Compiled);
	private static readonly Regex YandexAlbum = new(@"/album/(\d+)", RegexOptions.Compiled);
	private static readonly Regex YandexArtist = new(@"/artist/(\d+)", RegexOptions.Compiled);
	private static readonly Regex YandexPlaylist =
		new(@"/users/([^/]+)/playlists/(\d+)", RegexOptions.Compiled);

	private static readonly Regex SpotifyItem = new(
		@"/(?:intl-[a-z]{2}/)?(track|episode|album|playlist)/([A-Za-z0-9]{22})",
		RegexOptions.Compiled);

	/// <summary>
	/// Accepts both "/music/playlist/-1_2_key" and "audio_playlist-1_2_key". The optional
	/// access-key tail is 5–48 characters and is kept in the rebuilt URL.
	/// </summary>
	private static readonly Regex VkPlaylist = new(
		@"(?:music/playlist/|audio_playlist)(-?\d+_\d+(?:_[A-Za-z0-9_-]{5,48})?)",
		RegexOptions.Compiled);
	private static readonly Regex VkAudio = new(
		@"audio(-?\d+_\d+(?:_[A-Za-z0-9_-]{5,48})?)",
		RegexOptions.Compiled);
	private static readonly Regex VkMusicPathRx =
		new(@"/(playlist|album|track)/(\d+)", RegexOptions.Compiled);

	/// <summary>Кандидат целиком, иначе первая https-ссылка из подходящих в тексте.</summary>
	public static ChannelAudioStreamRef Parse(string raw)
	{
		// Inputs over 2048 characters are dropped before any regex runs.
		var trimmed = (raw ?? "").Trim();
		if (trimmed.Length == 0 || trimmed.Length > 2048)
			return null;
		var direct = ParseExact(trimmed);
		if (direct is not null)
			return direct;

		// Кандидаты после ParseExact(direct)==null включают
		// незакрытую/закрытую скобку, пунктуацию на хвосте и т.п. —
		// пробуем их урезанными, чтобы «текст https://...zvuk.com/track/5
		// )» всё равно разбиралась.
		return FirstIn(trimmed);
	}

	public static ChannelAudioStreamRef FirstIn(string raw)
	{
		var text = raw ?? "";
		if (text.Length == 0)
			return null;
		foreach (Match m in EmbeddedHttps.Matches(text))
		{
			var c = ParseExact(m.Value.TrimEnd('.', ',', ')', ';', ']', '!'));
			if (c is not null)
				return c;
		}
		return null;
	}

	public static bool IsOnly(string raw)
	{
		var trimmed = (raw ?? "").Trim();
		if (trimmed.Length == 0)
			return false;
		// Inner whitespace means the text holds more than one token, so it is not a bare link.
		foreach (var ch in trimmed)
			if (char.IsWhiteSpace(ch))
				return false;
		// Uses ParseExact rather than Parse, so trailing punctuation or surrounding text makes
		// this false.
		return ParseExact(trimmed) is not null;
	}

	/// <summary>Короткая подпись вида контента для карточки.</summary>
	public static string KindLabel(ChannelAudioStreamRef stream)
	{
		var kind = stream.Kind;
		// An empty Kind is guessed from the URL. "/episode/" is tested before "/track/" and the
		// rest, and a URL matching none of them gives an empty label.
		if (kind.Length == 0)
		{
			var url = stream.Url;
			if (url.Contains("/episode/", StringComparison.OrdinalIgnoreCase))
				kind = "episode";
			else if (url.Contains("/track/", StringComparison.OrdinalIgnoreCase)
				|| url.Contains("/audio", StringComparison.OrdinalIgnoreCase))
				kind = "track";
			else if (url.Contains("/album/", StringComparison.OrdinalIgnoreCase))
				kind = "album";
			else if (url.Contains("/playlist/", StringComparison.OrdinalIgnoreCase))
				kind = "playlist";
			else if (url.Contains("/artist/", StringComparison.OrdinalIgnoreCase))
				kind = "artist";
			else if (url.Contains("/release/", StringComparison.OrdinalIgnoreCase))
				kind = "release";
			else if (url.Contains("/abook/", StringComparison.OrdinalIgnoreCase))
				kind = "abook";
			else if (url.Contains("/podcast/", StringComparison.OrdinalIgnoreCase))
				kind = "podcast";
			else if (url.Contains("/selection/", StringComparison.OrdinalIgnoreCase))
				kind = "selection";
		}
		return kind switch
		{
			"track" or "audio" => "Трек",
			"episode" => "Выпуск",
			"album" => "Альбом",
			"release" => "Релиз",
			"playlist" => "Плейлист",
			"artist" => "Исполнитель",
			"abook" => "Аудиокнига",
			"podcast" => "Подкаст",
			"selection" => "Подборка",
			_ => "",
		};
	}

	/// <summary>
	/// Только канонические формы — всё остальное
	/// (неизвестный путь на разрешённом хосте) даёт null, а не карточку
	/// «Яндекс Музыка» вообще по хосту.
	/// </summary>
	private static ChannelAudioStreamRef ParseExact(string trimmed)
	{
		if (trimmed.Length == 0 || trimmed.Length > 2048)
			return null;
		if (!trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			return null;
		if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var u))
			return null;
		// A URL with user info (user@host) is refused rather than rebuilt without it.
		if (!string.IsNullOrEmpty(u.UserInfo))
			return null;

		var host = u.Host.ToLowerInvariant();
		if (host.StartsWith("www.", StringComparison.Ordinal))
			host = host[4..];
		var path = u.AbsolutePath ?? "";
		// VK ids are searched across path, query and fragment together, so an id carried only
		// after '?' or '#' still resolves. Other providers look at the path alone.
		var search = path + "?" + u.Query + "#" + u.Fragment;

		return host switch
		{
			"zvuk.com" => Zvuk(path),
			"music.yandex.ru" or "music.yandex.by" or "music.yandex.kz" or "music.yandex.com" => Yandex(path),
			"open.spotify.com" or "spotify.com" => Spotify(path),
			"m.vk.com" or "vk.com" => VkTrackOrPlaylist(search, "vk.com"),
			"vk.ru" or "m.vk.ru" => VkTrackOrPlaylist(search, "vk.ru"),
			"music.vk.com" => VkTrackOrPlaylist(search, "vk.com") ?? VkMusicPath(path),
			_ => null,
		};
	}

	private static ChannelAudioStreamRef Zvuk(string path)
	{
		var m = ZvukItem.Match(path);
		if (!m.Success)
			return null;
		var type = m.Groups[1].Value;
		var id = m.Groups[2].Value;
		return new ChannelAudioStreamRef("zvuk", $"https://zvuk.com/{type}/{id}", type);
	}

	private static ChannelAudioStreamRef Yandex(string path)
	{
		// Every Yandex domain rebuilds onto music.yandex.ru. The order matters: nested
		// album/track, then track, album, artist and playlist.
		var album = YandexAlbumTrack.Match(path);
		if (album.Success)
			return new ChannelAudioStreamRef(
				"yandex_music",
				$"https://music.yandex.ru/album/{album.Groups[1].Value}/track/{album.Groups[2].Value}",
				"track");
		var track = YandexTrack.Match(path);
		if (track.Success)
			return new ChannelAudioStreamRef(
				"yandex_music", $"https://music.yandex.ru/track/{track.Groups[1].Value}", "track");
		var al = YandexAlbum.Match(path);
		if (al.Success)
			return new ChannelAudioStreamRef(
				"yandex_music", $"https://music.yandex.ru/album/{al.Groups[1].Value}", "album");
		var artist = YandexArtist.Match(path);
		if (artist.Success)
			return new ChannelAudioStreamRef(
				"yandex_music", $"https://music.yandex.ru/artist/{artist.Groups[1].Value}", "artist");
		var pl = YandexPlaylist.Match(path);
		if (pl.Success)
		{
			var user = pl.Groups[1].Value;
			// The user segment is copied verbatim into the rebuilt URL, hence the check.
			if (!YandexPlaylistOwner(user))
				return null;
			var kind = pl.Groups[2].Value;
			return new ChannelAudioStreamRef(
				"yandex_music", $"https://music.yandex.ru/users/{user}/playlists/{kind}", "playlist");
		}
		return null;
	}

	private static bool YandexPlaylistOwner(string user)
	{
		// Allows 1–80 letters, digits, '.', '_' or '-'. "." and ".." are refused because they
		// would act as path segments in the rebuilt URL. char.IsLetterOrDigit also admits
		// non-Latin letters.
		if (user.Length is < 1 or > 80 || user is "." or "..")
			return false;
		foreach (var ch in user)
			if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '_' && ch != '-')
				return false;
		return true;
	}

	private static ChannelAudioStreamRef Spotify(string path)
	{
		// The optional "intl-xx/" locale segment is dropped from the canonical URL.
		var m = SpotifyItem.Match(path);
		if (!m.Success)
			return null;
		var type = m.Groups[1].Value;
		var id = m.Groups[2].Value;
		return new ChannelAudioStreamRef("spotify", $"https://open.spotify.com/{type}/{id}", type);
	}

	/// <summary>
	/// vk.com/vk.ru/m.vk.com/music.vk.com share одни и те же форматы id:
	/// плейлист <c>{owner}_{id}_{access_key}</c> (после <c>/music/playlist/</c>
	/// или <c>/audio_playlist</c>) и одиночный трек <c>audio{owner}_{id}_{key}</c>.
	/// Плейлист проверяем первым: <c>audio_playlist</c> содержит подстроку
	/// <c>audio</c>, и при обратном порядке регэкспов плейлист-ссылка ошибочно
	/// оказалась бы обрезанным обычным треком.
	/// </summary>
	private static ChannelAudioStreamRef VkTrackOrPlaylist(string haystack, string site)
	{
		var pl = VkPlaylist.Match(haystack);
		if (pl.Success)
		{
			var id = pl.Groups[1].Value;
			// The host follows the input family: vk.com, m.vk.com and music.vk.com rebuild on
			// vk.com; vk.ru and m.vk.ru rebuild on vk.ru.
			return new ChannelAudioStreamRef("vk_music", $"https://{site}/music/playlist/{id}", "playlist");
		}
		var au = VkAudio.Match(haystack);
		if (!au.Success)
			return null;
		// Kind is "audio" here, and KindLabel maps it to the same label as "track".
		return new ChannelAudioStreamRef("vk_music", $"https://{site}/audio{au.Groups[1].Value}", "audio");
	}

	/// <summary>
	/// Запасной разбор путей music.vk.com (<c>/playlist/{n}</c>, <c>/album/{n}</c>,
	/// <c>/track/{n}</c>).
	/// </summary>
	private static ChannelAudioStreamRef VkMusicPath(string path)
	{
		var m = VkMusicPathRx.Match(path);
		if (!m.Success)
			return null;
		var kind = m.Groups[1].Value;
		var id = m.Groups[2].Value;
		return new ChannelAudioStreamRef("vk_music", $"https://music.vk.com/{kind}/{id}", kind);
	}
}

/// <summary>Ссылка на поток — карточка на превью-серчбоксе.</summary>
/// <param name="Provider">zvuk | yandex_music | spotify | vk_music</param>
/// <param name="Url">Нормализованный канонический URL.</param>
/// <param name="Kind">track/album/playlist/artist/episode/.../audio — из формата пути.</param>
public sealed record ChannelAudioStreamRef(string Provider, string Url, string Kind = "")
{
	/// <summary>Подпись хоста для карточки.</summary>
	public string HostLabel => Provider switch
	{
		"zvuk" => "Звук",
		"yandex_music" => "Яндекс Музыка",
		"spotify" => "Spotify",
		"vk_music" => "VK Музыка",
		_ => "",
	};

	/// <summary>Имя logo-файла провайдера.</summary>
	public string LogoFile => Provider switch
	{
		"zvuk" => "zvuk.png",
		"yandex_music" => "yamusic.png",
		"spotify" => "spotify.webp",
		"vk_music" => "vkmusic.png",
		_ => "",
	};
}
