# Sustituto (stubs/) del conector de Velberex para unreal: no es el conector real, que corre dentro
# del programa y no está en el repositorio. Solo lleva la línea de versión que lee ConectorApp.cs;
# para probar un programa conectado, stubs/Programa3D.
VERSION = "0.1.0"
