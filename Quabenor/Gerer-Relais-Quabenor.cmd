@echo off
rem Gère le relais Quabenor des téléphones hors du réseau local : démarre, arrête ou désactive
rem le superviseur Runtime\QuabenorRelay\QuabenorRelay.exe, qui garde en vie le relais et la
rem passerelle cloudflared.exe (programme extérieur, placé à côté de ce fichier).
chcp 65001 >nul
setlocal
set "RELAY=%~dp0Runtime\QuabenorRelay\QuabenorRelay.exe"
set "GATEWAY=%~dp0cloudflared.exe"
set "STATE=%LOCALAPPDATA%\Quabenor\RelayTrial"
set "TASK=Quabenor Relay"
echo Relais Quabenor
echo   1. Démarrer
echo   2. Arrêter (jusqu'au prochain démarrage)
echo   3. Désactiver (arrêter et retirer la tâche planifiée)
choice /c 123 /n /m "Votre choix : "
if errorlevel 3 goto disable
if errorlevel 2 goto stop
if not exist "%RELAY%" (echo Relais introuvable : "%RELAY%"& goto end)
if not exist "%GATEWAY%" (echo cloudflared.exe introuvable : placez-le à côté de ce fichier.& goto end)
if exist "%STATE%\disabled" del "%STATE%\disabled"
rem Toutes les 5 minutes : relance le superviseur s'il s'est arrêté ; un superviseur déjà actif
rem laisse la nouvelle instance se terminer aussitôt.
schtasks /Create /F /TN "%TASK%" /SC MINUTE /MO 5 /TR "\"%RELAY%\" \"%GATEWAY%\"" >nul || goto end
schtasks /Run /TN "%TASK%" >nul && echo Relais démarré.
goto end
:disable
schtasks /Delete /F /TN "%TASK%" >nul 2>&1
:stop
rem Le superviseur arrête le relais et la passerelle dès qu'il voit ce marqueur, puis se termine.
if not exist "%STATE%" mkdir "%STATE%"
type nul > "%STATE%\disabled"
echo Relais arrêté.
:end
pause
