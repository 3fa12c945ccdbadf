namespace AlriZo;
// net48 has no generated ApplicationConfiguration; this does what the generated one does there.
internal static class ApplicationConfiguration { public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); } }
