// Sustituto (stubs/) del fichero de módulo del conector de Maya: lo copia PuenteMaya.cs.
+ velberex_connector 0.1.0 velberex_connector
