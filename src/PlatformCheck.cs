namespace tomoto
{
    public static class PlatformCheck
    {
        // File name of the training program under core/
        public static string GetBinPath()
        {
            return "trainer.exe";
        }
    }
}
