namespace Fenrilin;

/// <summary>
/// Keys are full state names, matched case-sensitively by the default string comparer. Only one
/// three-digit code is listed per state.
/// </summary>
public static class Geo
{
    /// <summary>
    /// Each US state (and DC) with an area code of its own, used to ask for a number there.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> UsStates = new Dictionary<string, string>
    {
        ["Alabama"] = "205", ["Alaska"] = "907", ["Arizona"] = "602", ["Arkansas"] = "501", ["California"] = "213",
        ["Colorado"] = "303", ["Connecticut"] = "203", ["Delaware"] = "302", ["District of Columbia"] = "202",
        ["Florida"] = "305", ["Georgia"] = "404", ["Hawaii"] = "808", ["Idaho"] = "208", ["Illinois"] = "312",
        ["Indiana"] = "317", ["Iowa"] = "515", ["Kansas"] = "316", ["Kentucky"] = "502", ["Louisiana"] = "504",
        ["Maine"] = "207", ["Maryland"] = "410", ["Massachusetts"] = "617", ["Michigan"] = "313", ["Minnesota"] = "612",
        ["Mississippi"] = "601", ["Missouri"] = "314", ["Montana"] = "406", ["Nebraska"] = "402", ["Nevada"] = "702",
        ["New Hampshire"] = "603", ["New Jersey"] = "201", ["New Mexico"] = "505", ["New York"] = "212",
        ["North Carolina"] = "704", ["North Dakota"] = "701", ["Ohio"] = "614", ["Oklahoma"] = "405", ["Oregon"] = "503",
        ["Pennsylvania"] = "215", ["Rhode Island"] = "401", ["South Carolina"] = "803", ["South Dakota"] = "605",
        ["Tennessee"] = "615", ["Texas"] = "512", ["Utah"] = "801", ["Vermont"] = "802", ["Virginia"] = "804",
        ["Washington"] = "206", ["West Virginia"] = "304", ["Wisconsin"] = "414", ["Wyoming"] = "307",
    };
}
