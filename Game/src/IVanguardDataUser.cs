/*
 * Reads one VanguardData and writes a list of VanguardData entries.
 */
using System.Collections.Generic;
using Ixtarex.Engine;

namespace Game
{
    interface IVanguardDataUser
    {
        VanguardData GetData();
        void SetData(List<VanguardData> data);
    }
}
