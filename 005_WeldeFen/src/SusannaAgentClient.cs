namespace WeldeFen {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SusannaAgentClient : System.ServiceModel.DuplexClientBase<global::WeldeFen.ISusannaAgent>, global::WeldeFen.ISusannaAgent {
        
        public SusannaAgentClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public SusannaAgentClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public SusannaAgentClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public SusannaAgentClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public SusannaAgentClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public string GetTokenFromSusanna() {
            return base.Channel.GetTokenFromSusanna();
        }
        
        public string GetTestTokenFromSusanna() {
            return base.Channel.GetTestTokenFromSusanna();
        }
        
        public void Ping() {
            base.Channel.Ping();
        }
        
        public void InitiateConnection(bool x) {
            base.Channel.InitiateConnection(x);
        }
        
        public void ResetDevice(int laneID) {
            base.Channel.ResetDevice(laneID);
        }
        
        public System.Collections.Generic.KeyValuePair<string, string>[] GetConfig() {
            return base.Channel.GetConfig();
        }
        
        public void UseDCC(bool useDCC1) {
            base.Channel.UseDCC(useDCC1);
        }
        
        public void BatchIgnoreDCC() {
            base.Channel.BatchIgnoreDCC();
        }
        
        public void HonorDCC() {
            base.Channel.HonorDCC();
        }
        
        public void ForceRBAFileWrite() {
            base.Channel.ForceRBAFileWrite();
        }
        
        public string GetDCCAndCapture(string result) {
            return base.Channel.GetDCCAndCapture(result);
        }
    }
}
