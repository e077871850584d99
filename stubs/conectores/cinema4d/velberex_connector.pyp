# Sustituto (stubs/) del conector de Velberex para Cinema 4D: no es el conector real, que corre
# dentro de Cinema 4D y no está en el repositorio. Solo lleva la línea de versión que lee
# ConectorApp.cs; para probar un Cinema 4D conectado, stubs/Programa3D.
VERSION = "0.1.0"
