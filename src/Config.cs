using System.IO;
using System.Xml.Serialization;


namespace PregnancyControl;

/// <summary>
/// The mod's settings, read once from Config.xml beside the mod's DLL.
/// </summary>
public class Config
{
    private static Config m_instance = null;

    public static Config Instance
    {
        get
        {
            if (null == m_instance)
            {
                string configPath = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "Config.xml");
                using (FileStream configStream = File.OpenRead(configPath))
                {
                    m_instance = (Config)new XmlSerializer(typeof(Config)).Deserialize(configStream);
                }
            }
            return m_instance;
        }
    }

    /// <summary>
    /// With this on, the game's own spouse visits include the player's marriage.
    /// </summary>
    public bool EnableDefaultPregnancySystem { get; set; }

    /// <summary>
    /// Each range below is in whole days, from the minimum up to, but not including, the maximum:
    /// the cooldown after an "OK.", then the wait until a scheduled pregnancy starts, which an "OK."
    /// schedules with the probability, from 0 to 1.
    /// </summary>
    public int MinSexDelayTime { get; set; }
    public int MaxSexDelayTime { get; set; }
    public float PrenancyProbability { get; set; }
    public int MinPrenancyDelayTime { get; set; }
    public int MaxPrenancyDelayTime { get; set; }
}
