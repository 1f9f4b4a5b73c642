/*
 * Identifies a raid mission by file path and index; its text form is the lowercased path, an
 * underscore and the index. Parsing splits at the last underscore, so "maps/raid_a_3" gives path
 * "maps/raid_a" and index 3, and a non-numeric suffix leaves the index at 0. Equality compares
 * both path and index, treating two nulls as equal and a single null as unequal.
 */
namespace Game
{
    using System;
    using System.Globalization;

    public class RaidMissionId
    {
        public string MissionFilePath;
        public int MissionIndex;

        public RaidMissionId()
        {
        }

        public RaidMissionId(string missionFilePath, int missionIndex)
        {
            this.MissionFilePath = missionFilePath;
            this.MissionIndex = missionIndex;
        }

        public RaidMissionId(string missionId)
        {
            int index = missionId.LastIndexOf('_');
            this.MissionFilePath = missionId.Substring(0, index);
            if (int.TryParse(missionId.Substring(index + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int missionIndex))
            {
                this.MissionIndex = missionIndex;
            }
        }

        public override bool Equals(object Obj)
        {
            RaidMissionId id = (RaidMissionId) Obj;
            return (this == id);
        }

        public override int GetHashCode()
        {
            // Hashes the text form, so ids that compare equal also hash alike.
            return this.MissionId.GetHashCode();
        }

        public static bool operator ==(RaidMissionId r1, RaidMissionId r2)
        {
            return (object.ReferenceEquals(r1, r2) || ((!object.ReferenceEquals(r1, null) && !object.ReferenceEquals(r2, null)) && ((r1.MissionFilePath == r2.MissionFilePath) && (r1.MissionIndex == r2.MissionIndex))));
        }

        public static bool operator !=(RaidMissionId r1, RaidMissionId r2)
        {
            return !(r1 == r2);
        }

        public override string ToString()
        {
            return this.MissionId;
        }

        public string MissionId =>
            (this.MissionFilePath.ToLower() + "_" + this.MissionIndex);
    }
}
