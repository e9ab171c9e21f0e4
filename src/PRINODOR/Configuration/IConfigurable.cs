/*
 * Declares one method, Configure, taking an owner object and a ConfigurationSection.
 */
namespace PRINODOR.Configuration
    {
    public interface IConfigurable
        {
        void Configure(object owner, ConfigurationSection section);
        }
    }
