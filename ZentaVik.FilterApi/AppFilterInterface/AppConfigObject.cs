/*
 * Serializable holder for the list of application rules.
 */
namespace ZentaVik.FilterApi.AppFilterInterface
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class AppConfigObject
    {
        public List<AppRule> Rules { get; set; }
    }
}
