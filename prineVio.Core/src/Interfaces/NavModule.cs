namespace prineVio.Core.Interfaces
{
    // One registered product module's top-level nav tile. 'Key' is the stable
    // module identifier; 'Label' the visible tile name; 'Icon' an icon id;
    // 'Order' a stable sort.
    public record NavModule(string Key, string Label, string Icon, int Order = 0);
}
