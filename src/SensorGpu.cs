/*
 * Reads the graphics card temperature on one background thread started by Ligar. It publishes
 * whole degrees in a volatile field that Graus returns, and the field holds -1 while there is no
 * reading. The loop never ends and runs every two seconds. It opens a GpuWindows reader when none
 * is open, and after a failed open it waits 60 seconds before trying again.
 */
using System;
using System.Threading;

namespace CydaZo
{
    // Temperatura da placa para a luz da bandeja, lida pelo Windows numa thread de fundo
    // a cada dois segundos. Se a placa não abre, tenta de novo depois de um minuto.
    public static class SensorGpu
    {
        static Thread linha;
        static volatile int graus = -1;

        public static int Graus { get { return graus; } }

        public static void Ligar()
        {
            // A second call returns at once, so there is only one reader thread.
            if (linha != null) { return; }
            linha = new Thread(delegate()
            {
                GpuWindows leitor = null;
                DateTime proximaTentativa = DateTime.MinValue;
                while (true)
                {
                    try
                    {
                        if (leitor == null && DateTime.Now >= proximaTentativa)
                        {
                            GpuWindows novo = new GpuWindows();
                            if (novo.Abrir()) { leitor = novo; }
                            else
                            {
                                novo.Dispose();
                                proximaTentativa = DateTime.Now.AddSeconds(60);
                            }
                        }
                        if (leitor != null)
                        {
                            GpuWindows.Leitura leitura = leitor.Ler();
                            // Rounded, so 41.6 gives 42, and a missing temperature gives -1. After
                            // an exception the open reader is kept and is read again on the next
                            // pass.
                            graus = leitura.Temp.HasValue ? (int)Math.Round(leitura.Temp.Value) : -1;
                        }
                    }
                    catch { graus = -1; }
                    Thread.Sleep(2000);
                }
            });
            linha.IsBackground = true;
            linha.Name = "Temperatura da placa pelo Windows";
            linha.Start();
        }
    }
}
