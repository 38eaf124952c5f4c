@echo off
rem Writes the setup's diagnostic report to a file in %TEMP% and opens it.
set report=%TEMP%\Cynono.KannadaWordAddin.check.txt
"%~dp0Cynono.KannadaWordAddin.Setup.exe" /check > "%report%"
start "" "%report%"
