// Stand-in for SharpGLTF.Toolkit's scenes namespace, which no registry here serves. Spanner's files
// only name the namespace in using lines and build no scene here, so it holds one empty type that
// lets the namespace exist.
namespace SharpGLTF.Scenes
{
    public class SceneBuilder
    {
    }
}
