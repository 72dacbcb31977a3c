/// <summary>
/// Prints a greeting followed by a point that the static Callaren context's Application creates
/// from 1 and 2.
/// </summary>
public class Script
{
	public static Callaren.Context Callaren;

	public static void Main()
	{
		System.Console.WriteLine("Hello from a script: " + Callaren.Application.CreatePointObj(1, 2));
	}
}
