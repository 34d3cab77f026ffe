using System;

namespace OBTAVEL.Audio
{
    /// <summary>
    /// A group's settings: on a solo group a new sound stops what the group plays, and its streams'
    /// volume is the group volume times volume_multiplier.
    /// </summary>
    [Serializable]
    public class AudioGroupSettings
    {
        public bool isSoloGroup = false;
        public bool isMusicLike = false;
        public float volume_multiplier = 1f;
    }
}
