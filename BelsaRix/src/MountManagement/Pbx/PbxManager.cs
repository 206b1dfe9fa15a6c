/*
 * Declares a class that holds no state and has only an empty constructor.
 */
namespace BelsaRix.MountManagement.Pbx
{
    public class PbxManager
    {
        public PbxManager() {

        }
    }
}
