/*
 * Builds the one-line summary and the date-group label for a recorded session; all text goes
 * through Strings for localization.
 */
namespace Pelvanex.App;

/// 记录窗口和它搜出来的界面共用

/// 一行资料怎么写 —— 「正在听」只在这一场真的在听的时候冒出来。
internal static class Records
{
	public static string Meta(Session s, Controller app)
	{
		if (app.Live.Listening && app.Live.SessionId == s.Id) return Strings.L("正在听");
		var d = s.StartedAt.ToLocalTime();
		// Today and yesterday show only the time; older sessions show the localized month and day.
		var when = d.Date == DateTime.Today || d.Date == DateTime.Today.AddDays(-1) ? d.ToString("HH:mm", Strings.Culture) : d.ToString(Strings.L("M月d日"), Strings.Culture);
		// Minutes round to even and never drop below 1: 20 s gives 1, 90 s gives 2, 150 s gives 2.
		var parts = new List<string> { when, Strings.LF("%@ 分钟", Math.Max(1, (int)Math.Round(s.Duration.TotalMinutes))) };
		if (Places.HeardBoth(s.Lines)) parts.Add(Strings.L("电脑和会议室"));
		if (s.Notes is { Todos.Count: > 0 } n) parts.Add(Strings.LF("待办 %@", n.Todos.Count));
		return string.Join(" · ", parts);
	}

	/// 列表按日期分组 —— 「40 条会議」分不清哪天开的，而用户会说「昨天那场」。
	public static string Group(Session s)
	{
		var day = s.StartedAt.ToLocalTime().Date;
		// Days since Monday: Sunday (0) gives 6 and Monday (1) gives 0.
		var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
		if (day == DateTime.Today) return Strings.L("今天");
		if (day == DateTime.Today.AddDays(-1)) return Strings.L("昨天");
		return day >= monday ? Strings.L("本周") : Strings.L("更早");
	}
}
