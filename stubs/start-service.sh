#!/usr/bin/env bash
# Starts the service here, under Mono, with the stand-ins of stubs/: builds the solution (Release), lays out the
# install folder (advapi32 stand-in library, client stand-in, sample plug-ins in Providers/), starts the cloud
# stand-in on 127.0.0.1:18080 (serving $TA_CLOUD_CONFIG, by default the bundled taconfig.json; uploads kept in
# run/cloud-uploads) and runs the service with mono-service inside xvfb-run. Stop it with: kill $(cat run/service.lock)
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD

dotnet build TouchpointAnalyticsClientService.slnx -c Release -v quiet -nologo
install=$root/src/TouchpointAnalyticsClientService/bin/Release/net48
cp stubs/advapi32/bin/Release/net48/libadvapi32stub.so "$install/"
cp stubs/TouchpointAnalyticsClient/bin/Release/net48/TouchpointAnalyticsClient.exe "$install/"
mkdir -p "$install/Providers" run
cp stubs/SampleMonitors/bin/Release/net48/SampleMonitors.dll "$install/Providers/"

mono stubs/CloudStandIn/bin/Release/net48/CloudStandIn.exe --port 18080 --config "${TA_CLOUD_CONFIG:-$install/taconfig.json}" \
    --uploads "$root/run/cloud-uploads" > run/cloud.log 2>&1 &
cloud=$!
trap 'kill $cloud 2>/dev/null || true' EXIT
# the service downloads its configuration at start: wait (up to 10 s) until the stand-in listens
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null && break; sleep 0.2; done

MONO_IOMAP=all xvfb-run -a mono-service -l:"$root/run/service.lock" -d:"$install" --no-daemon "$install/TouchpointAnalyticsClientService.exe"
