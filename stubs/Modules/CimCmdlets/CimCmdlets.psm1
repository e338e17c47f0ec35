# Stand-in for Windows' CimCmdlets module: Get-CimInstance for the classes and properties that
# src/Collect-Hardware.ps1 reads, filled from this Linux machine's lscpu, /proc/meminfo and /etc/os-release.
function Get-CimInstance([Parameter(Mandatory, Position = 0)][string]$ClassName) {
    switch ($ClassName) {
        Win32_Processor {
            $cpu = @{}; lscpu | ForEach-Object { $key, $value = $_ -split ':\s*', 2; $cpu[$key] = $value }
            $sockets = [Math]::Max(1, ($cpu['Socket(s)'] -as [int])); $logical = [int]$cpu['CPU(s)'] / $sockets
            1..$sockets | ForEach-Object { [pscustomobject]@{ Name = $cpu['Model name']; NumberOfCores = $logical / [int]$cpu['Thread(s) per core']
                NumberOfLogicalProcessors = $logical; MaxClockSpeed = if ($cpu['CPU max MHz']) { [int][double]$cpu['CPU max MHz'] } } } }
        Win32_ComputerSystem { [pscustomobject]@{ TotalPhysicalMemory = 1024 * [long]((Select-String '^MemTotal:\s+(\d+)' /proc/meminfo).Matches[0].Groups[1].Value) } }
        Win32_OperatingSystem { $release = (Get-Content -Raw /etc/os-release | ConvertFrom-StringData)
            [pscustomobject]@{ Caption = $release.PRETTY_NAME.Trim('"'); Version = (uname -r); OSArchitecture = (uname -m) } }
        default { throw "Invalid class: $ClassName" }
    }
}
