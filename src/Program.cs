namespace CANNEX_Control
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            var ethernet = new Ethernet();
            ethernet.StartReceive(40000);
        }
    }
}
