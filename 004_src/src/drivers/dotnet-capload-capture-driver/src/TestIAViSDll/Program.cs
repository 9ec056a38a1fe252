/*
 * Entry point that builds a Form1 and runs its scanImage once, without a message loop.
 */
namespace TestIAViSDll
{
    static class Program
    {
        static void Main()
        {
            new Form1().scanImage();
        }
    }
}
