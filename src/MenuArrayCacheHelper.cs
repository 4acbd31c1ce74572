/*
 * Returns the menu array used by full-text search, reading a cache only when the client type
 * equals WebClientType.
 */
using Kingdee.BOS.FullTextSearch.Common.Utils;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FullTextSearch.Core
{
    /// <summary>
    /// 应用菜单数据缓存
    /// </summary>
    public class MenuArrayCacheHelper
    {
        private const int WebClientType = 16;

        public static JSONArray GetMenuData(Context ctx, bool filterHidedMenu, bool filterNoPermMenu)
        {
            var isWebHandler = ctx.ClientInfo != null && (int)ctx.ClientInfo.ClientType == WebClientType;
            // The key separates database, user and filter combinations, so each pair of flag
            // values gets its own entry.
            var cacheKey = $"{ctx.DBId}_{ctx.UserName}_{ctx.UserId}_{filterHidedMenu}_{filterNoPermMenu}_FullTextSearchMenuDataObj";
            var menus = isWebHandler ? (JSONArray)CacheUtil.GetCache(ctx.GetAreaCacheKey(), WebConfigHelper.CurrentSiteId, cacheKey) : null;
            // A cached array is reused only when it is non-empty and both filters are true. In
            // every other case the menus are loaded again and written to the cache, even for
            // clients that are not web clients.
            if (menus == null || menus.Count == 0 || filterHidedMenu == false || filterNoPermMenu == false)
            {
                menus = MainConsoleServerHelper.GetFullTextSearchMenuData(ctx, WebConfigHelper.CurrentSiteId, filterHidedMenu, filterNoPermMenu);
                CacheUtil.SetCache(ctx.GetAreaCacheKey(), WebConfigHelper.CurrentSiteId, cacheKey, menus);
            }
            return menus;
        }
    }
}
