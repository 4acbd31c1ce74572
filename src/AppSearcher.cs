/*
 * Ranks cached menu entries against a space-separated keyword and returns the matches as
 * dictionaries, best first. SearchMenu loads the menu array for the context with the hidden and
 * no-permission filters applied. It scores each entry into a numeric level, where a lower level is
 * a better match and 0 means no match. It then builds an output row for each matched entry, sorts
 * the rows and trims them to the optional limit.
 */
using Kingdee.BOS.JSON;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.FullTextSearch.Core
{
    /// <summary>
    /// 应用类型
    /// </summary>
    public class AppSearcher
    {
        public List<IDictionary<string, object>> SearchMenu(Context ctx, string keyword, int? limit, bool filterHidedMenu, bool filterNoPermMenu)
        {
            var result = new List<IDictionary<string, object>>();
            var rawdata = MenuArrayCacheHelper.GetMenuData(ctx, filterHidedMenu, filterNoPermMenu);
            if (rawdata != null && rawdata.Any())
            {
                var items = rawdata as IEnumerable<object>;
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // Keywords are lower-cased and split on spaces with empty entries dropped, so
                    // "sal  order" gives ["sal", "order"] and n = 2 in the level ranges below. A
                    // blank keyword skips scoring entirely, so the result stays empty.
                    var keywords = keyword.ToLower().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // The foreach casts each item to JSONObject, so an entry of any other type
                    // throws.
                    foreach (JSONObject item in items)
                    {
                        var rate = new Dictionary<string, object>() { { "level", 0 } };
                        var num = ObjectUtils.GetString(item["fnumber"]);
                        var name = ObjectUtils.GetString(item["fname"]);
                        // The full text also covers the sub-function number and name, which only
                        // the last tier consults.
                        var fullText = string.Format("{0},{1},{2},{3}", num, name, item["fsubfuncnumber"], item["fsubfuncname"]);
                        // Tiers are tried in order and the first hit sets the level. Level 1 is a
                        // number or name that starts with the whole keyword. Level 2 needs several
                        // keywords and a number or name containing the whole phrase. The prefix,
                        // substring and full-text tiers that follow each add the index of the
                        // first keyword that matches.
                        if (num.ToLower().StartsWith(keyword.ToLower()) || name.ToLower().StartsWith(keyword.ToLower()))
                        {
                            rate["level"] = 1;
                        }
                        else if (keywords.Length > 1 && (num.ToLower().Contains(keyword.ToLower()) || name.ToLower().Contains(keyword.ToLower())))
                        {
                            rate["level"] = 2;
                        }
                        else if (keywords.Count(x => num.ToLower().StartsWith(x.ToLower()) || name.ToLower().StartsWith(x.ToLower())) > 0)
                        {
                            // Prefix tier levels run from 3 to 2 + n; with n = 2, a name that
                            // starts only with the second keyword gets 4.
                            var start = 3;
                            for (var i = 0; i < keywords.Length; i++)
                            {
                                if (num.ToLower().StartsWith(keywords[i].ToLower()) || name.ToLower().StartsWith(keywords[i].ToLower()))
                                {
                                    rate["level"] = start + i;
                                    break;
                                }
                            }
                        }
                        else if (keywords.Count(x => num.ToLower().Contains(x.ToLower()) || name.ToLower().Contains(x.ToLower())) > 0)
                        {
                            // The substring tier starts at 3 + (n + 1); with n = 2 that is 6,
                            // giving levels 6 to 7.
                            var start = 3 + (keywords.Length + 1);
                            for (var i = 0; i < keywords.Length; i++)
                            {
                                if (num.ToLower().Contains(keywords[i].ToLower()) || name.ToLower().Contains(keywords[i].ToLower()))
                                {
                                    rate["level"] = start + i;
                                    break;
                                }
                            }
                        }
                        else if (keywords.Count(x => fullText.ToLower().Contains(x.ToLower())) > 0)
                        {
                            // The full-text tier starts at 4 + (n + 1); with n = 2 that gives
                            // levels 7 to 8.
                            var start = 4 + (keywords.Length + 1);
                            for (var i = 0; i < keywords.Length; i++)
                            {
                                if (fullText.ToLower().Contains(keywords[i].ToLower()))
                                {
                                    rate["level"] = start + i;
                                    break;
                                }
                            }
                        }

                        // Level 0 means no tier matched, so the entry is left out.
                        if (ObjectUtils.Object2Int(rate["level"], 0) != 0)
                        {
                            var icon = ObjectUtils.GetString(item["icon"]);
                            // A blank icon or the arrowy.gif placeholder is replaced by the
                            // default application image.
                            if (string.IsNullOrWhiteSpace(icon) || StringUtils.EqualsIgnoreCase(icon, "arrowy.gif"))
                            {
                                icon = "../images/nlp/app.png";
                            }
                            rate.Add("id", item["fid"]);
                            rate.Add("fnumber", item["fnumber"]);
                            rate.Add("fname", item["fname"]);
                            rate.Add("name", string.Format("{0} {1}", item["fnumber"], item["fname"]));
                            rate.Add("summaryName", item["fname"]);
                            rate.Add("formId", item["fid"]);
                            rate.Add("appId", item["fsubsystemid"]);
                            rate.Add("appName", item["fsubsysname"]);
                            rate.Add("cloudName", item["fsubfuncname"]);
                            rate.Add("fsubfuncnumber", item["fsubfuncnumber"]);
                            rate.Add("icon", icon);
                            rate.Add("domainname", item["domainname"]);
                            result.Add(rate);
                        }
                    }
                }
                // Within a level, ties go to the shorter number, then to number order, then to
                // name order.
                result = result.OrderBy(p => p["level"])
                    .ThenBy(p => ObjectUtils.GetString(p["fnumber"]).Length)
                    .ThenBy(p => p["fnumber"])
                    .ThenBy(p => p["fname"])
                    .ToList();
                // The limit applies only when it is set and positive; null, 0 or a negative value
                // returns every matched row.
                if (limit != null && limit > 0 && result.Any())
                {
                    result = result.Take(limit.Value).ToList();
                }
            }
            return result;
        }
    }
}
