/*
 * Immutable navigation entry: Key selects the view, while Title and Description fill the content
 * area.
 */
namespace PerakendeTakip.Client.ServisClient;

public sealed class ServisNavigationItem
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
