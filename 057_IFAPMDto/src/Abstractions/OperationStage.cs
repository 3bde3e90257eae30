namespace IF.APM.Dto.Abstractions
{
    /// <summary>
    /// How far an operation got. The parts name the stages in several vocabularies; names that
    /// mean one stage share its value. Values are ordered: a higher open stage is further along.
    /// </summary>
    public enum OperationStage
    {
        Published = 0, AWARE = Published, Producer = Published, Stage0 = Published, Sent = Published,
        Entry = Published, Started = Published, Edge = Published, NotSent = Published,
        Processing = 1, Inflight = Processing, Draft = Processing, InProgress = Processing,
        Received = 2, ENROLLED = Received, Consumer = Received, Stage1 = Received,
        Processed = 3, PROCESSED = Processed, Stage2 = Processed, Complete = Processed,
        Succeeded = Processed, Success = Processed, Service = Processed,
        Failed = 4, INCITED = Failed, Error = Failed, Compute = Failed,
        Lost = 5, Stage3 = Lost, Cancelled = Lost, Retry = Lost, Storage = Lost,
    }
}
