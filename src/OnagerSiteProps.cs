/*
 * Data holders for an onager construction site: an ordered list of stages, each naming model
 * elements, materials, a tool and a strike count, plus site-wide options and the entity code that
 * results.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using LHCore;

namespace BraveRia
{
    /// <summary>Стройплощадка онагра: этапы сборки, скрытые части модели и результат.</summary>
    public class OnagerSiteProps
    {
        /// <summary>
        /// Defaults to an empty array rather than null, so a site with no stages listed has zero
        /// stages.
        /// </summary>
        public OnagerSiteStage[] Stages = new OnagerSiteStage[0];
        public string[] HiddenAlways;
        public bool HideWheels;
        /// <summary>Дальность взаимодействия.</summary>
        public float UseRange = 5f;
        public string Result = "lhinsignia:onager";
        public float SalvageShare = 0.5f;
        public string FinishedMsg = "onagersite-finished";
    }

    public class OnagerSiteMaterial
    {
        public string Code;
        public string Name;
        public int Qty = 1;
    }

    /// <summary>Один шаг сборки: какие части ставятся в модель, из чего и чем.</summary>
    public class OnagerSiteStage
    {
        public string Code;
        public string Name;
        public string[] Elements;
        public OnagerSiteMaterial[] Materials;
        public string Tool = "hammer";
        /// <summary>
        /// A wildcard code pattern, so it matches any hammer variant.
        /// </summary>
        public string ToolItem = "game:hammer-*";
        public int Strikes = 20;
    }
}
