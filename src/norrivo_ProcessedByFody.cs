/*
 * Declares two internal string constants that record the Fody and Costura versions.
 */
using Costura;

internal class norrivo_ProcessedByFody
{
    internal const string FodyVersion = "6.5.5.0";
    internal const string Costura = "5.7.0";
}
