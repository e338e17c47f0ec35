# Writes the processors, memory and operating system of this computer as one compressed JSON object.
$ErrorActionPreference = 'Stop'
$os = Get-CimInstance Win32_OperatingSystem
@{
    cpu = @(Get-CimInstance Win32_Processor | ForEach-Object { @{ name = $_.Name; cores = $_.NumberOfCores; logicalProcessors = $_.NumberOfLogicalProcessors; clockMhz = $_.MaxClockSpeed } })
    memory = (Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory
    os = @{ caption = $os.Caption; version = $os.Version; architecture = $os.OSArchitecture }
} | ConvertTo-Json -Compress -Depth 3
