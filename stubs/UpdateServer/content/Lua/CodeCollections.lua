-- The network code tables that GameController.InitCodeCollections reads.
OperationCode = { OpCode_Ping = 1, OpCode_SyncPosition = 2, OpCode_SyncAnimation = 3 }
EventCode = { EventCode_OnDisconnect = 4, EventCode_SyncPosition = 2, EventCode_SyncAnimation = 3 }
ParameterCode = { Ping = 1, SyncPositionData = 2, SyncAnimationData = 3 }
ReturnCode = { Success = 0, Failed = 1 }
