@echo off
rem Stand-in uninstaller of the payload (UninstallString of the Apps & Features entry):
rem removes what the setup wrote, then the install folder this file stands in.
taskkill /im FlowKit_Enterprise_OS.exe /f >nul 2>&1
reg delete "HKCU\Software\Microsoft\Windows\CurrentVersion\Run" /v FlowKitEnterpriseOS /f >nul 2>&1
reg delete "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\FlowKitEnterpriseOS" /f >nul 2>&1
del "%USERPROFILE%\Desktop\FlowKit Enterprise OS v5.0 Pro.lnk" >nul 2>&1
rmdir /s /q "%APPDATA%\Microsoft\Windows\Start Menu\Programs\FlowKit Enterprise OS" >nul 2>&1
cd /d "%TEMP%"
(goto) 2>nul & rmdir /s /q "%~dp0"
