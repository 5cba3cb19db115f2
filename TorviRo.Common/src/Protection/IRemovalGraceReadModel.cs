/*
 * Read side of the removal grace state, returned as one view.
 */
namespace TorviRo.Common.Protection;

public interface IRemovalGraceReadModel
{
    RemovalGraceView GetView();
}
