/*
 * Settings that StorageManager reads and saves; the class declares no members.
 */
namespace Garsafen.PTZAssistant.Entities
{
    public class ApplicationSettings
    {
    }
}
