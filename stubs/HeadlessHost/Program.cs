// Placeholder start until MauiProgram joins the build.
Console.WriteLine("HeadlessHost");
