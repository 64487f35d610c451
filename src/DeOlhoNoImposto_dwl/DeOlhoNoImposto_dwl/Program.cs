/*
 * Downloads the IBPT tax table into the folder given as the first argument, or the executable's
 * folder if none is given, then prints whether a file was written and whether the table is valid.
 */
using System;
using System.Windows.Forms;

namespace DeOlhoNoImposto_dwl
{
    class Program
    {
        static void Main(string[] args)
        {
            DeOlhoNoImposto_FromAPI deOlhoNoImposto = new DeOlhoNoImposto_FromAPI();
            if (deOlhoNoImposto.GerarTabelaIBPT(args.Length > 0 ? args[0] : Application.StartupPath))
                Console.WriteLine("Tabela IBPT baixada: " + deOlhoNoImposto.NomeArquivo);
            else
                Console.WriteLine("Tabela IBPT não baixada (vigente, optante do cartaz ou sem resposta da API).");
            Console.WriteLine("Tabela válida: " + (deOlhoNoImposto.IsValid() ? "sim" : "não"));
        }
    }
}
