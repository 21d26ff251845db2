namespace BelteTra.BossMaker
{
    /// <summary>
    /// TemplateDefault is 0 and keeps the template's own boss type and duration.
    /// </summary>
    public enum BossVanillaMode
    {
        TemplateDefault,
        VanillaMiniBoss,
        VanillaBoss
    }
}
