using IF.APM.Dto.Abstractions;

namespace Scenes.Grid.Scenes.Scripts
{
    /// <summary>
    /// The four looks a status block can have (published, processed, failed, lost) and the colours
    /// the blocks share.
    /// </summary>
    public static class StatusLooks
    {
        public static readonly (float R, float G, float B) Amber = (1f, 0.65f, 0f);
        public static readonly (float R, float G, float B) InfoBlue = (0.35f, 0.7f, 1f);

        /// <summary>The look of a stage: still open draws as published, arrived as processed.</summary>
        public static OperationStage LookOf(OperationStage stage) => stage switch
        {
            OperationStage.Failed => OperationStage.Failed,
            OperationStage.Lost => OperationStage.Lost,
            OperationStage.Processed or OperationStage.Received => OperationStage.Processed,
            _ => OperationStage.Published,
        };
    }
}
