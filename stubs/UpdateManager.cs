// Stand-in for the Update Manager program, which PushApp starts when it runs without its push argument.
using System;
using System.IO;

static class UpdateManager
{
    static void Main()
    {
        Console.WriteLine("Update Manager started in " + Directory.GetCurrentDirectory());
    }
}
