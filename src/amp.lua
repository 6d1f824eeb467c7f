-- AMP's server-side script for JC2MP: the console commands that JC2MPModule writes, and the lines
-- that its message handlers read.
local CarModel = 91

local function WithPlayer(action)
	return function(args)
		local player = Player.GetById(tonumber(args[1]))
		if player then action(player) end
	end
end

Console:Subscribe("AMPCar", WithPlayer(function(player)
	Vehicle.Create(CarModel, player:GetPosition(), player:GetAngle())
end))
Console:Subscribe("AMPDisarm", WithPlayer(function(player) player:ClearInventory() end))
Console:Subscribe("AMPKill", WithPlayer(function(player) player:SetHealth(0) end))

local function PrintSetting(node, name)
	print("Setting value: " .. node .. " - " .. name .. " = " .. tostring(Config:GetValue(node, name)))
end

Console:Subscribe("SetSetting", function(args)
	local value = table.concat(args, " ", 3)
	Config:SetValue(args[1], args[2], tonumber(value) or value)
	PrintSetting(args[1], args[2])
end)
Console:Subscribe("GetSetting", function(args) PrintSetting(args[1], args[2]) end)

Events:Subscribe("PlayerJoin", function(args)
	local player = args.player
	print(string.format("[PLAYER] %s has joined: (%s) (%d) (%s)", player:GetSteamId().string, player:GetName(), player:GetId(), player:GetIP()))
end)
Events:Subscribe("PlayerQuit", function(args)
	print("[PLAYER] " .. args.player:GetSteamId().string .. " has left")
end)
Events:Subscribe("PlayerChat", function(args)
	print("[chat]: <" .. args.player:GetName() .. ">: " .. args.text)
	return true
end)
