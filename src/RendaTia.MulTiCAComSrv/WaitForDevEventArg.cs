/*
 * Carries a device name and whether the event is an insertion: Type 1 means insert, and any other
 * value means removal.
 */
using System;

namespace RendaTia.MulTiCAComSrv
{
    class WaitForDevEventArg
    {
        public readonly string KeyName;
        public readonly bool IsInsert;

        public WaitForDevEventArg(String Name, int Type)
        {
            KeyName = Name;
            IsInsert = Type == 1;
        }
    }
}
