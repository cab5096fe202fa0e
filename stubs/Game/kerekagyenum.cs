/*
 * Plain stand-in for the game's wheel hub kind, written from the mod's calls: src/ only casts
 * carscript.kerekagyType and wheelgraphicsscript.secondaryKerekagyType to int to index
 * mainscript.M.kerekagyProperties, so the name and values here are the stand-in's own.
 */
public enum kerekagyenum
{
    normal,
    heavy,
}
