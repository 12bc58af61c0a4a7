/*
 * Wraps the process-wide ASP.NET cache, where each entry expires at a fixed time a given number of
 * seconds after insertion and is never renewed by reads.
 */
using System;
using System.Web;
using System.Web.Caching;

namespace CFTool
{
    /// <summary>
    /// 缓存: ASP.NET 的缓存, 按秒过期
    /// </summary>
    public static class CacheManager
    {
        public static object Get(string key)
        {
            return HttpRuntime.Cache.Get(key);
        }

        public static void Insert(string key, object value, int seconds)
        {
            // Inserting under an existing key replaces the old entry.
            HttpRuntime.Cache.Insert(key, value, null, DateTime.Now.AddSeconds(seconds), Cache.NoSlidingExpiration);
        }
    }
}
