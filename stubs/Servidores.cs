// Inicia os stand-ins de stubs/: o SQL Server (TDS em 127.0.0.1:1433 sobre o PostgreSQL)
// e a API do IBPT (http://localhost:8091/), e espera até ser encerrado.
using System;
using System.Threading;

namespace Servidores
{
    public class Program
    {
        public const string TokenIBPT = "TOKEN-STUB-IBPT";

        static void Main(string[] args)
        {
            new ServidorTds().Iniciar();
            new ApiIBPT(args.Length > 0 ? args[0] : TokenIBPT, AppDomain.CurrentDomain.BaseDirectory).Iniciar();
            Console.WriteLine("Stand-ins no ar: SQL Server em 127.0.0.1:1433, API IBPT em http://localhost:8091/ (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
