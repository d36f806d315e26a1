/*
 * Holds the fields of the latest monitor reply and the net and total figures derived from them,
 * shared by threads under the static in_use mutex.
 */
using System.Threading;

namespace RALLADEX
{
    public class local_data
    {
        public double power;
        public double net_kwtdy;
        public double net_kwmtd;
        public double net_kwavg;
        public int net_watts;

        public double total_kwtdy;
        public double total_kwmtd;
        public double total_kwavg;
        public double total_kwpeaktdy;
        public double total_kwpeakmtd;


        public string[] brul_data = new string[20];
        public static Mutex in_use = new Mutex(false);
    }
}
