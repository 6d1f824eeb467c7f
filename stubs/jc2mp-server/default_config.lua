-- The JC2MP server stand-in's default settings, copied to config.lua on the first start.
Server = { MaxPlayers = 5000, BindIP = "", BindPort = 7777 }
World = { Time = 0, TimeStep = 1, WeatherSeverity = 0 }
