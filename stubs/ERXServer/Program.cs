// Starts the stand-in e-prescription service: dotnet run --project stubs/ERXServer -- <prefix> <accounts file>
using System;
using System.Threading;

namespace ERXServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            ERXService service = new ERXService(args[1]);
            service.Start(args[0]);
            Console.Error.WriteLine("Dịch vụ đơn thuốc chạy tại " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
