// Stand-in for the tracking configuration section of System.ServiceModel.Activities (not in Mono),
// the type of the system.serviceModel/tracking section when a configuration declares one.
using System.Activities.Tracking;
using System.Collections.ObjectModel;
using System.Configuration;

namespace System.ServiceModel.Activities.Tracking.Configuration
{
    /// <summary>
    /// Reads the names of the configured profiles: &lt;profiles&gt;&lt;trackingProfile name="…"/&gt;.
    /// The stand-in's profiles hold no queries.
    /// </summary>
    public sealed class TrackingSection : ConfigurationSection
    {
        [ConfigurationProperty("profiles")]
        ProfileElements Profiles => (ProfileElements)base["profiles"];

        public Collection<TrackingProfile> TrackingProfiles
        {
            get
            {
                var profiles = new Collection<TrackingProfile>();
                foreach (ProfileElement element in Profiles)
                    profiles.Add(new TrackingProfile { Name = element.Name });
                return profiles;
            }
        }

        [ConfigurationCollection(typeof(ProfileElement), AddItemName = "trackingProfile")]
        class ProfileElements : ConfigurationElementCollection
        {
            protected override ConfigurationElement CreateNewElement() => new ProfileElement();

            protected override object GetElementKey(ConfigurationElement element) => ((ProfileElement)element).Name;
        }

        class ProfileElement : ConfigurationElement
        {
            [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
            public string Name => (string)base["name"];
        }
    }
}
