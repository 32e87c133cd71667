/// <summary>
/// Anything that hands out an ItemContainer: a container spawner, or a rendered item with its own container.
/// </summary>
public interface Container_Provider
{
    ItemContainer container { get; }
}
