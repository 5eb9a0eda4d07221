/*
 * A model with no members of its own; the controller link comes from IModel.
 */
namespace mivovel
{
    class Model : IModel
    {
        public Model()
        {
        }
    }
}
