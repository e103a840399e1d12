/*
 * Hands a new BiyoKrokiSektoru and the arguments to Baslat.Calistir, returning its result as the
 * exit code.
 */
using System;
using CY.Arayuz;

namespace BiyoKroki
{
    public static class Giris
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return Baslat.Calistir(new BiyoKrokiSektoru(), args);
        }
    }
}
