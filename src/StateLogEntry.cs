/*
 * Holds one user's registration action, its value and its time as a plain value type whose
 * constructor copies the four arguments into public fields.
 */
using System;

namespace Misadex.eReg
{
    struct StateLogEntry
    {
        public int UID;
        public int RegAction;
        public int RegValue;
        public DateTime RegTime;

        public StateLogEntry(int UID, int RegAction, int RegValue, DateTime RegTime)
        {
            this.UID = UID;
            this.RegAction = RegAction;
            this.RegValue = RegValue;
            this.RegTime = RegTime;
        }
    }
}
