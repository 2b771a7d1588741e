namespace WeldeFen {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LogLevel", Namespace="http://schemas.datacontract.org/2004/07/WelsaLor")]
    public enum LogLevel : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Critical = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Warning = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Information = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Verbose = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Debug1 = 6,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Debug2 = 7,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Debug3 = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Debug4 = 9,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DeviceState", Namespace="http://schemas.datacontract.org/2004/07/WelsaLor")]
    public enum DeviceState : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Closed = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingSwipe = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Finished = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Approved = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Declined = 5,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Processing = 6,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingSignature = 7,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DCCNotify = 8,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ChipDecline = 9,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BadRead = 10,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeOut = 11,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BadRequest = 12,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalError = 13,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OffLine = 14,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BankErr = 15,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserCancel = 16,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TokenAvailable = 17,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TokenError = 18,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessorTimeOut = 19,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceBusy = 20,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Inaccessable = 21,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LaneTimeout = 22,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DCCDeclined = 23,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoP2PE = 24,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RemoveCard = 25,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoDCC = 26,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TestTokenAvailable = 27,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Premature = 28,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ErrorRetry = 29,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoDevice = 30,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InaccessableRetry = 31,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OfflineApproval = 32,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        VoiceAuthRequired = 33,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OperatorCancel = 34,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Completed = 35,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingTip = 36,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardKeyed = 37,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardSwiped = 38,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardInserted = 39,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardRemoved = 40,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardTapped = 41,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SelectCardTypePrompt = 42,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LanguagePrompt = 43,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CashbackPrompt = 44,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PinEntryPrompt = 45,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CaptureSignaturePrompt = 46,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AwaitingAchAcceptance = 47,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EanEntryPrompt = 48,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardSwipePrompt = 49,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardInsertPrompt = 50,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardTapPrompt = 51,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardTapOrInsertPrompt = 52,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardSwipeOrInsertPrompt = 53,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardTapOrSwipePrompt = 54,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardInsertTapOrSwipePrompt = 55,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardRemovePrompt = 56,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnknownAID = 57,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardBlocked = 58,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WaitingForDevice = 59,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TransactionCancelled = 60,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TransactionVoided = 61,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TransactionComplete = 62,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CardNumberEntryPrompt = 63,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://pellaren.com/susanna/1.0/", ConfigurationName="ISusannaAgent", CallbackContract=typeof(global::WeldeFen.ISusannaAgentCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface ISusannaAgent {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/susanna/1.0/ISusannaAgent/GetDCCAndCapture", ReplyAction="http://pellaren.com/susanna/1.0/ISusannaAgent/GetDCCAndCaptureResponse")]
        string GetDCCAndCapture(string result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/susanna/1.0/ISusannaAgent/GetTokenFromSusanna", ReplyAction="http://pellaren.com/susanna/1.0/ISusannaAgent/GetTokenFromSusannaResponse")]
        string GetTokenFromSusanna();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/susanna/1.0/ISusannaAgent/GetTestTokenFromSusanna", ReplyAction="http://pellaren.com/susanna/1.0/ISusannaAgent/GetTestTokenFromSusannaResponse")]
        string GetTestTokenFromSusanna();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/Ping")]
        void Ping();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/InitiateConnection")]
        void InitiateConnection(bool x);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/ResetDevice")]
        void ResetDevice(int laneID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://pellaren.com/susanna/1.0/ISusannaAgent/GetConfig", ReplyAction="http://pellaren.com/susanna/1.0/ISusannaAgent/GetConfigResponse")]
        System.Collections.Generic.KeyValuePair<string, string>[] GetConfig();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/UseDCC")]
        void UseDCC([System.ServiceModel.MessageParameterAttribute(Name="useDCC")] bool useDCC1);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/BatchIgnoreDCC")]
        void BatchIgnoreDCC();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/HonorDCC")]
        void HonorDCC();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/ForceRBAFileWrite")]
        void ForceRBAFileWrite();
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface ISusannaAgentCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/UpdateDeviceState")]
        void UpdateDeviceState(global::WeldeFen.DeviceState state);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/WriteLogEntry")]
        void WriteLogEntry(global::WeldeFen.LogLevel level, string log);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/UpdateSignature")]
        void UpdateSignature(object blob);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/DisplayDCC")]
        void DisplayDCC(string[] whatever);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/DisplayFileWriteProgress")]
        void DisplayFileWriteProgress(int total, int written);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/UpdateDCCPrompt")]
        void UpdateDCCPrompt();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://pellaren.com/susanna/1.0/ISusannaAgent/DisplayOnDeviceSettings")]
        void DisplayOnDeviceSettings(string[] dccInfo);
    }
}
