/*
 * Starts the program by passing a new ObvoTraSektoru and the arguments to Baslat.Calistir,
 * returning its result as the exit code.
 */
using CY.Arayuz;
using CY.Veri;
using System;

namespace ObvoTra;

public static class Giris
{
    /// <summary>
    /// Runs the main thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
        => Baslat.Calistir(new ObvoTraSektoru(), args);
}
