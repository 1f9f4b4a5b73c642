/*
 * Guild standing as numbers, from Not_Member at -1 up to Leader at 2.
 */
using Ixtarex.Engine;

namespace Game
{
    public enum GuildMemberRank
    {
        Not_Member = -1,
        Member = 0,
        Officer = 1,
        Leader = 2,
    }
}
