@echo off
rem Runs the ImageMagick command line it is given, e.g. convert.exe "in.jpg" -compress none "eps2:out.eps".
rem ImageMagick is an outside program: an installed one goes ahead of the PATH, before Windows' own convert.exe.
for /d %%d in ("%ProgramFiles%\ImageMagick*") do set "PATH=%%d;%PATH%"
%*
