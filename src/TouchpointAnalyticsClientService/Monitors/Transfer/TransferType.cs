 /*
  * Transfer timing choice, either synched (0) or random (1).
  */
 using System;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Transfer
{
    public enum TransferType
    { 
        Synched=0,
        Random=1
    }
}
