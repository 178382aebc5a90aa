# Prints the arguments OTKTest was started with, one a line.
ARGV.each { |argument| puts argument }
