namespace ValraRel.ValraRelUtils
{
    public static class MacroUtils
    {
        /// <summary>
        /// Replaces "$(CfgDir)" in <paramref name="str"/> with the folder of the config files.
        /// </summary>
        public static string ResolveMacro(string str)
        {
            return str.Replace("$(CfgDir)", AppManager.CfgPathname);
        }
    }
}
