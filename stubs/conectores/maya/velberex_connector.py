# Sustituto (stubs/) del conector de Velberex para Maya: no es el conector real, que corre dentro
# de Maya y no está en el repositorio. Solo lleva la línea de versión que lee ConectorApp.cs;
# para probar una Maya conectada, stubs/Programa3D.
VERSION = "0.1.0"
