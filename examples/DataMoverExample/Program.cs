/*
 * Builds the destination from the command-line server, database, user and password, then runs a
 * FilesToDBMover over the source folder for the given component type. With "delayed" as an eighth
 * argument it calls MoveDataDelayed and returns. Otherwise MoveData runs on a second thread until
 * Enter sets StopProcess.
 */
using System;
using System.Linq;
using System.Threading;
using DataAccessLayer;
using DataMover;

namespace DataMoverExample
{
    // Starts the mover as the suite's service would
    class Program
    {
        static void Main(string[] args)
        {
            // Seven arguments are required and the eighth is optional.
            if (args.Length < 7)
            {
                Console.WriteLine("DataMoverExample <source folder> <component type> <component name> <server> <database> <user> <password> [delayed]");
                return;
            }
            DatabaseInfo destination = new DatabaseInfo { ServerName = args[3], DatabaseName = args[4], UserName = args[5], Password = args[6] };
            FilesToDBMover mover = new FilesToDBMover(args[0], destination) { ComponentName = args[2] };
            mover.FillList = events => Console.WriteLine($"{events.Count()} events saved");
            if (args.Length > 7 && args[7] == "delayed")
            {
                mover.MoveDataDelayed(args[1]);
                return;
            }
            mover.StopNotification += name => Console.WriteLine($"{name} stopped");
            Thread moverThread = new Thread(() => mover.MoveData(args[1]));
            moverThread.Start();
            Console.WriteLine("Moving data; press Enter to stop");
            Console.ReadLine();
            mover.StopProcess = true;
            // Join blocks until the thread's MoveData call returns.
            moverThread.Join();
        }
    }
}
