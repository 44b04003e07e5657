using BepInEx.Configuration;

namespace BrasaVo.Core;

// a setting of the config file; Value reads the file's entry each time
public class Setting<T>
{
    private readonly ConfigEntry<T> _entry;

    public Setting(ConfigEntry<T> entry)
    {
        _entry = entry;
    }

    public T Value => _entry.Value;
}
