using System;
using System.IO;
using UAREUManager;

/// <summary>
/// A host's part, and no more: creates FPManager from the arguments MaxUsers MaxFingers MinFingers,
/// then runs one FPManager job for each line of standard input and prints its result, then LastError
/// and LastErrorString where there is an error.
/// </summary>
static class Program
{
  [STAThread]
  static void Main(string[] args)
  {
    FPManager manager = new FPManager(uint.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]));
    string line;
    while ((line = Console.ReadLine()) != null)
    {
      string[] word = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      object result;
      try
      {
        switch (word.Length == 0 ? "" : word[0])
        {
          case "enroll": result = manager.Enroll(word[1]); break;
          case "identify": result = manager.Identify(int.Parse(word[1])); break;
          case "fingers": result = manager.FingerPositionsForUser(word[1]); break;
          case "count": result = manager.UserPrintCount(word[1]); break;
          case "save":
            byte[] template = manager.SerializeTemplate(word[1], int.Parse(word[2]));
            if (template != null) File.WriteAllBytes(word[3], template);
            result = template == null ? null : template.Length + " bytes written to " + word[3];
            break;
          case "load":
            result = manager.AddUserTemplate(word[1], new MemoryStream(File.ReadAllBytes(word[2])), int.Parse(word[3]));
            break;
          case "delete": result = manager.DeleteUser(word[1]); break;
          case "deleteall": result = manager.DeleteAllUsers(); break;
          default:
            Console.WriteLine("commands: enroll USER, identify COUNT, fingers USER, count USER, save USER POSITION FILE, load USER FILE POSITION, delete USER, deleteall");
            continue;
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        continue;
      }
      Console.WriteLine(result ?? "null");
      if (manager.HasError())
        Console.WriteLine("LastError: " + manager.LastError + " " + manager.LastErrorString);
    }
  }
}
