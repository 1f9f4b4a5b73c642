/*
 * Guild membership policy values: open (0) and owner_approved (1).
 */
using Ixtarex.Engine;

namespace Game
{
    public enum GuildMembership
    {
        open,
        owner_approved,
    }
}
